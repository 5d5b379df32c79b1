/*
 * Shared string constants, each two comma-separated numbers, used as keys for the named fields;
 * they cannot be reassigned.
 */
namespace BL
{
    public static class Tags
    {
        public readonly static string PatientName = "16,16";
        public readonly static string PatientID = "16,32";
        public readonly static string SeriesInstanceUID = "32,14";
        public readonly static string SeriesNumber = "32,17";
        public readonly static string FrameOfReferenceUID = "32,82";
    }
}
