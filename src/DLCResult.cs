/*
 * Plain mutable record of one DLC query result, every field defaulting to false or empty.
 */
namespace RosDLCManagement
{
    class DLCResult
    {
        public bool DLCExist = false;
        public string DLCID = "";
        public string DLCName = "";
        public bool needUpdate = false;
        public string VersionID = "";
        public string downloadURL = "";
    }
}
