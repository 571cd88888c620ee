/*
 * Describes an appliance command with id, name and icon defaulting to empty and enabled true;
 * ToString appends " (disabled)" when disabled.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECApplianceCommand
    {
        public string id { get; set; } = string.Empty;

        public string name { get; set; } = string.Empty;

        public string icon { get; set; } = string.Empty;

        public bool enabled { get; set; } = true;

        public override string ToString()
        {
            return name + (enabled ? string.Empty : " (disabled)");
        }
    }
}
