namespace RosDLCManagement
{
    public enum StatusTag
    {
        Unknown,
        NotInstalled,
        Installed,
        Moved
    }
}
