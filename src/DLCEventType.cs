namespace RosDLCManagement
{
    public enum DLCEventType
    {
        ScanComplete
    }
}
