/*
 * The model text a device reports, or a plain one when it reports none.
 */
namespace SOLNOTEC.SDK.Definitions
{
    public class SOLNOTECDeviceModelConsts
    {
        public SOLNOTECDeviceModelConsts(string model)
        {
            Model = string.IsNullOrWhiteSpace(model) ? "Security panel" : model.Trim();
        }

        public string Model { get; }
    }
}
