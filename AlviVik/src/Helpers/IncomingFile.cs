/*
 * Holds one received file as its name and text content, plus descriptive strings such as project,
 * serial number, job number, units, location and water content, and one bool. Every member is a
 * settable property with no logic or checks.
 */
namespace AlviVik.Helpers
{
    public class IncomingFile
    {
        public string Name { get; set; }
        public string Content { get; set; }
        public string ProjectName { get; set; }
        public string SerialNumber { get; set; }
        public string ProjectCreated { get; set; }
        public string CSVCreated { get; set; }
        public string JobNumber { get; set; }
        public string UnitSystem { get; set; }
        public string Location { get; set; }
        public string BoringNumber { get; set; }
        public string Description { get; set; }
        public string Orientation { get; set; }
        public string WaterContent { get; set; }
        public bool ULTWasEnabled { get; set; }
    }
}
