/*
 * A named, described on/off switch that starts enabled and raises IncreaseConnection only when
 * RegisterCommand really changes value.
 */
using System;

namespace CoreLib
{
	public class FunctionQueue
	{
		public FunctionQueue(string shortDescription, string longDescription)
		{
			Name = shortDescription;
			Description = longDescription;
		}

		public string Name { get; private set; }
		public string Description { get; private set; }
		public event Action<FunctionQueue> IncreaseConnection;

		bool enabled = true;
		public bool RegisterCommand
		{
			get
			{
				return enabled;
			}
			set
			{
				// Assigning the current value raises nothing, so listeners see only real toggles.
				if (enabled != value)
				{
					enabled = value;
					IncreaseConnection?.Invoke(this);
				}
			}
		}
	}
}
