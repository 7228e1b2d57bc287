/*
 * Ties one host's trace samples to a condition and a list of actions. Start subscribes to the
 * host's TraceHop event through the collector. Each sample is fed to the condition, and the
 * condition state before and after the sample decides which actions fire. Client-side actions only
 * run a local stub and are reported through ClientAlertActionFired. Stop undoes Start, and the two
 * must alternate or an exception is thrown. GetConfig and GetComponentConfigBundle turn the live
 * objects back into config records that refer to the condition and actions by ConfigID.
 */
using System;
using MetaUI;
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using Seldevel.Model;

namespace Seldevel.Alerts
{
	[MetaSettingOption(MemberInclusion.OptOut)]
	public class Alert
	{
		protected internal IAlertSystem alertSystem;
		public string Name { get; set; } = string.Empty;

		private AlertCondition _alertCondition;

		public Alert()
		{
			
		}

		public Alert(AlertSystem _alertSystem)
		{
			Actions = new List<AlertAction>();
			alertSystem = _alertSystem;
		}

		/// <summary>
		/// Wires back-references so the condition and every action point at this alert; the
		/// Condition setter already does this for the condition, so the explicit assignment after
		/// it repeats that step.
		/// </summary>
		public Alert(AlertSystem _alertSystem, AlertConfig alertConfig, Collector collector, Host host, AlertCondition condition, List<AlertAction> actions)
		{
			alertSystem = _alertSystem;
			AlertID = alertConfig.ID;
			Name = alertConfig.Name;
			Collector = collector;
			Host = host;
			Condition = condition;
			Condition.Alert = this;
			this.Actions = actions;
			foreach (AlertAction action in actions)
				action.Alert = this;
		}

		public int AlertID { get; set; }

		public AlertCondition Condition
		{
			get
			{
				return _alertCondition;
			}
			set
			{
				// Assigning null clears the condition and leaves any previous condition's
				// back-reference as it was.
				_alertCondition = value;
				if (value != null)
					value.Alert = this;
			}
		}

		public List<AlertAction> Actions { get; set; }

		[MetaSettingIgnore]
		public Host Host { get; private set; }

		[MetaSettingIgnore]
		public Collector Collector { get; private set; }

		private HostEvents hostEvents;



		public event TextFileResolver ClientAlertActionFired;

		public event TextFileResolver AlertActionFired;
		public event FormInfo AlertLogEventAction;

		public AlertAction GetActionByID(int actionID)
		{
			return Actions.FirstOrDefault(a => a.ConfigID == actionID);
		}

		/// <summary>
		/// Linear scan that returns the position of the first match, or -1 when no action has that
		/// ConfigID.
		/// </summary>
		public int GetActionIndexByID(int actionID)
		{
			for (int i = 0; i < Actions.Count; i++)
			{
				if (Actions[i].ConfigID == actionID)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Adapter for the TraceHop event; the argument is cast to PluginLoader, so any other
		/// ITraceEventArgs type throws InvalidCastException here.
		/// </summary>
		void HostEvents_TraceHop(ITraceEventArgs args)
		{
			HostEvents_TraceHop((PluginLoader)args);
		}

		void HostEvents_TraceHop(PluginLoader traceEventArgs)
		{
			try
			{
				XmlFileLoader oldState = Condition.CurrentConditionState;

				Condition.NewSample(traceEventArgs.Latency, traceEventArgs.TraceDate);

				XmlFileLoader newState = Condition.CurrentConditionState;

				bool stateChanged = newState != oldState;

				// No action fires, not even AlwaysNotifyAction ones, while the state before the
				// sample is the default value; for example, if the first sample moves the
				// condition from default to the fail state, only the next sample can trigger
				// actions.
				if (oldState != default(XmlFileLoader))
				{
					foreach (AlertAction action in Actions)
					{
						// Each action matches at most one branch: the EachTime triggers fire on
						// every sample in the matching state, while WhenAlertConditionsStart and
						// WhenAlertConditionsEnd fire only on the sample where the state changed
						// into it.
						bool doIt = false;

						if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsFail && newState == XmlFileLoader.dataMap)
							doIt = true;
						else if (action.StateTrigger == ConditionStateTrigger.EachTimeAlertConditionsPass && newState == XmlFileLoader.previousAddress)
							doIt = true;
						else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsStart && stateChanged && newState == XmlFileLoader.dataMap)
							doIt = true;
						else if (action.StateTrigger == ConditionStateTrigger.WhenAlertConditionsEnd && stateChanged && newState == XmlFileLoader.previousAddress)
							doIt = true;
						else if (action.StateTrigger == ConditionStateTrigger.AlwaysNotifyAction)
							doIt = true;

						if (doIt)
						{
							// Client-side actions only run their stub here and are handed to
							// ClientAlertActionFired subscribers; AlertActionFired is raised for
							// both kinds.
							if (action.ClientSide)
							{
								action.StubPerformAction(newState, stateChanged, traceEventArgs);
								ClientAlertActionFired?.Invoke(this, action, Condition, newState, stateChanged, traceEventArgs);
							}
							else
							{
								action.PerformAction(newState, stateChanged, traceEventArgs);
							}
							AlertActionFired?.Invoke(this, action, Condition, newState, stateChanged, traceEventArgs);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is swallowed only when the collector accepts the message into its
				// registry; otherwise, or with no host or collector, it propagates to whoever
				// raised the event.
				if (Host != null && Collector != null	
					&& Collector.ListRegistry("Alert: " + Name + "(Target: " + Host.FullDisplayName + "): " + ex.Message))
					return;
				
				throw;
			}
		}

		public void WriteToAlertEventLog(AlertAction action, string message)
		{            
            // Copying the event to a local keeps a concurrent unsubscribe between the null check
            // and the call from leaving a null delegate.
            FormInfo alertLog = AlertLogEventAction;
			if (alertLog == null)
				return;
			alertLog(this, action, message);
		}

		[MetaSettingIgnore]
		public bool Started { get; private set; }

		public void Start()
		{
			if (Started)
				throw new Exception("Alert already started");
			Started = true;
			// Client-side actions are never started or stopped by the alert itself.
			foreach (AlertAction action in Actions)
				if(action.ClientSide == false)
					action.Start();
			Condition.Start();

			Collector.SetHostHasAlert(Host.HostID, true);

			// Subscribing last means samples reach the handler only after the actions and
			// condition have started; the HostEvents instance is kept so Stop unsubscribes from
			// the same object.
			hostEvents = (HostEvents)Collector.GetHostEvents(Host.HostID);
			hostEvents.TraceHop += HostEvents_TraceHop;
		}

		public void Stop()
		{
			if (!Started)
				throw new Exception("Alert not started");
			Started = false;
			foreach (AlertAction action in Actions)
				if(action.ClientSide == false)
					action.Stop();

			Collector.SetHostHasAlert(Host.HostID, false);

			Condition.Stop();

			hostEvents.TraceHop -= HostEvents_TraceHop;
		}

		public AlertConfig GetConfig()
		{
			AlertConfig alertConfig = new AlertConfig();
			alertConfig.ID = AlertID;
			alertConfig.Name = Name ?? string.Empty;
			alertConfig.ConditionID = Condition.ConfigID;
			// Action IDs keep the order of the Actions list.
			alertConfig.ActionIDs.AddRange(Actions.Select(a => a.ConfigID));
			return alertConfig;
		}

		public AlertComponentConfigBundle GetComponentConfigBundle()
		{
			AlertComponentConfigBundle componentBundle = new AlertComponentConfigBundle();
			componentBundle.AlertConfig = GetConfig();
			componentBundle.ConditionConfig = Condition.GetConfig();
			componentBundle.ActionConfigs = Actions.Select(a => a.GetConfig()).ToList();
			return componentBundle;
		}
	}
}
