using Utils;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Associates an <see cref="ActivityEventArgsSelectionType"/> with an alert.
	/// </summary>
	public class HostMaskAlertBinding
    {
        public int ID { get; set; }
        public int AlertID { get; set; }
		public ActivityEventArgsSelectionType IPMask { get; set; }
    }
}
