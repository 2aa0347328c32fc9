namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    /// <summary>
    /// The content of a DeviceUpdateState document, copied from the legacy timeline.
    /// </summary>
    public class TargetDeviceUpdateStateDto
    {
        public string UpdateKey { get; set; }

        public string UpdateData { get; set; }
    }
}
