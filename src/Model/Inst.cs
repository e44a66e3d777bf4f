namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// How a bundle is shared with service; also names the sender in logbook entries.
    /// </summary>
    public enum ShareWithServiceType
    {
        None,
        ServiceBundle,
        RequestSupport,
        Sysadex,
        Sii,
        Disabled,
        ServiceBundlePoint,
        ShareFilesWithService
    }

    public enum ServiceBundleState
    {
        Generating,
        Generated,
        Uploading,
        Completed,
        BeingCreated,
        Created,
        AgentPreparingServiceBundle
    }

    public enum EventCategory
    {
        LoggedByServiceBundle
    }

    public class DetailShareWithServiceEvent
    {
        public string RequestedByUsername { get; set; }
        public string WarningsWhileGenerating { get; set; }
        public string ErrorsWhileGenerating { get; set; }
        public double? GenerationTimeMinutes { get; set; }
        public ShareWithServiceType ShareWithServiceType { get; set; }
    }

    /// <summary>
    /// An instrument logbook entry, buffered locally and synchronized to the cloud.
    /// </summary>
    public class AddInstrumentEvent
    {
        public AddInstrumentEvent(EventCategory eventCategory, string OperatorDisplayName, string OperatorPrincipalId)
        {
            EventCategory = eventCategory;
            this.OperatorDisplayName = OperatorDisplayName;
            this.OperatorPrincipalId = OperatorPrincipalId;
        }

        public EventCategory EventCategory { get; set; }
        public string OperatorDisplayName { get; set; }
        public string OperatorPrincipalId { get; set; }
        public DetailShareWithServiceEvent DetailShareWithService { get; set; }
    }

    /// <summary>
    /// The state of the current bundle, as sent to the cloud.
    /// </summary>
    public class UpdateServiceBundleExecutionStatus
    {
        public ServiceBundleState State { get; set; }
        public string StepDetail { get; set; }
        public int? UploadPercent { get; set; }
        public string Error { get; set; }
        public System.Collections.Generic.List<string> Warnings { get; set; }
        public ShareWithServiceType ShareWithServiceType { get; set; }
        public string ServiceBundleName { get; set; }
        public string ServiceBundleRequestedByUserName { get; set; }
    }
}
