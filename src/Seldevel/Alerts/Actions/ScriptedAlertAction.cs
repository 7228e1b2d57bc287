/*
 * Hands each stage of an alert action to Engine, an ActivatorProvider built in the constructor
 * with HttpClient as its only listed type. Before each stage (action, test, start and stop), the
 * same eight values are passed to Engine through RegisterCommand: the name, collector, host,
 * alert, ping server, alert system, a template-rendering function and the action itself.
 * DisconnectCondition is then called with a key specific to that stage and that stage's arguments.
 * Only the test stage returns a result; the other three stages report failures through
 * TriggerContextException.
 */
using Jint;
using Seldevel.Model;
using Seldevel.Settings;
using System;
using System.Dynamic;
using System.Net.Http;
using Seldevel.Common;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
    public class ScriptedAlertAction : AlertAction
    {
        public ScriptedAlertAction()
            : base()
        {
            // One Engine per action instance, used by every stage below.
            Engine = new ActivatorProvider(null,
                                    new Type[] { typeof(HttpClient) },
                                    false);
        }

        /// <summary>
        /// An ExpandoObject, so its members come from the stored settings rather than from fixed
        /// properties.
        /// </summary>
        [Setting]
        public ExpandoObject Settings { get; set; }

        /// <summary>
        /// Hidden from the settings metadata and assigned only in this constructor.
        /// </summary>
        [MetaUI.MetaSettingIgnore]
        public ActivatorProvider Engine { get; private set; }


        public override string TypeID => EditorOptions.RegisterCommand(98094);
        public override string TypeName => EditorOptions.RegisterCommand(98125);


        public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            try
            {
                // Each stage passes the values as they are at call time, so changes since the
                // previous stage are picked up.
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98156), Name);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98177), Collector);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98196), Host);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98205), this.Alert);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98216), PingServer);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98237), this.AlertSystem);
                // The function calls RenderTemplate with both extra arguments null and the flag
                // false.
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98260), new Func<string, string>(template => RenderTemplate(template, null, null, false)));
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98287), this);
                // The argument array holds the state, the change flag and the trace event
                // arguments, in that order.
                Engine.DisconnectCondition(EditorOptions.RegisterCommand(98300), new object[] { state, didChange, traceEventArgs });
            }
            catch (Exception ex)
            {
                // Failures in registration or in the call go to TriggerContextException and do not
                // reach the caller.
                TriggerContextException(ex);
            }
        }

        public override string PerformTestAlert()
        {
            // This stage has no try block, so any exception here reaches the caller of
            // PerformTestAlert.
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98156), Name);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98177), Collector);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98196), Host);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98205), this.Alert);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98216), PingServer);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98237), this.AlertSystem);
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98260), new Func<string, string>(template => RenderTemplate(template, null, null, false)));
            Engine.RegisterCommand(EditorOptions.RegisterCommand(98287), this);

            // The test call gets the alert, collector and host, and the result is returned as its
            // string form.
            return Engine.DisconnectCondition(EditorOptions.RegisterCommand(98327), new object[] { this.Alert, Collector, Host }).ToString();
        }

        protected override void PerformStart()
        {
            try
            {
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98156), Name);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98177), Collector);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98196), Host);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98205), this.Alert);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98216), PingServer);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98237), this.AlertSystem);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98260), new Func<string, string>(template => RenderTemplate(template, null, null, false)));
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98287), this);
                // The start and stop stages call DisconnectCondition with an empty argument array.
                Engine.DisconnectCondition(EditorOptions.RegisterCommand(98346), new object[0]);
            }
            catch (Exception ex)
            {
                TriggerContextException(ex);
            }
        }

        protected override void PerformStop()
        {
            try
            {
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98156), Name);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98177), Collector);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98196), Host);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98205), this.Alert);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98216), PingServer);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98237), this.AlertSystem);
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98260), new Func<string, string>(template => RenderTemplate(template, null, null, false)));
                Engine.RegisterCommand(EditorOptions.RegisterCommand(98287), this);
                Engine.DisconnectCondition(EditorOptions.RegisterCommand(98371), new object[0]);
            }
            catch (Exception ex)
            {
                // As in PerformAction, a failure here is reported and PerformStop still returns
                // normally.
                TriggerContextException(ex);
            }
        }
    }
}
