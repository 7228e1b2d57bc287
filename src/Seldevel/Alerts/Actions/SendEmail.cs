/*
 * Sends an e-mail for an alert: it renders a subject, an HTML body and a plain-text body from
 * Mustache templates, and turns the attach tags found in the bodies into attachments. Custom
 * inline tags on each FormatCompiler report every attach tag they render through a callback.
 * Rendering both bodies therefore fills one token list, which is de-duplicated and then turned
 * into PNG graph images drawn off-screen through a MainModel, or into a data export stream. The
 * HTML body names each image by a file name that depends only on the session and the tag, so the
 * reference can be written before the image exists. Sending can be throttled by MaxEmailFrequency,
 * and GetTemplateVariables lists template paths by reflecting over EmailAlertTemplateDataSource.
 */
using MetaUI;
using NGraphics;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Utils;
using Mustache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
    public class SendEmail : AlertAction
    {
        public const string DEFAULT_OF_LAST = "60 minutes";
        /// <summary>
        /// Used by CreateFromToken when a graph tag gives no width, so a tag without size
        /// parameters yields a 1400 by 400 image.
        /// </summary>
        public const double DEFAULT_IMAGE_WIDTH = 1400;
        public const double DEFAULT_TIMEGRAPH_HEIGHT = 400;
        // Attach tag names as the templates write them, e.g. {{#attach_timegraph '{...}'}}.
        public const string ALERT_ATTACH_DATA_KEY = "attach_data";
        public const string ALERT_ATTACH_TIMEGRAPH_KEY = "attach_timegraph";
        public const string ALERT_ATTACH_TRACEGRAPH_KEY = "attach_tracegraph";
        public const string ALERT_ATTACH_TIMEGRAPH_AND_TRACEGRAPH_KEY = "attach_timegraph_and_tracegraph";

        public SendEmail()
        {


        }
        /// <summary>
        /// Static and lazily created, so every SendEmail instance shares one ConnectionDesigner,
        /// built on the first PerformAction or PerformStop call.
        /// </summary>
        private static Lazy<ConnectionDesigner> Servicer = new Lazy<ConnectionDesigner>(() => new ConnectionDesigner());

        public override string TypeID
        {
            get { return "SendEmailAction"; }
        }
        
        public override string TypeName
        {
            get { return "Send Email Action"; }
        }

        [Seldevel.Settings.Setting("20")]
        public double RetrySeconds { get; set; }

        [Seldevel.Settings.Setting()]
        public string SendEmailTo { get; set; }

        [Seldevel.Settings.Setting("{{Host.PreferredName}} Down!")]
        public string EmailSubjectTemplate { get; set; }

        [Seldevel.Settings.Setting(
            @"<h2>Alert ""{{AlertName}}"" fired for {{Host.FullDisplayName}}</h2>
{{#attach_data '{of_last:""60 seconds"",samples:100}'}}
<img src=""{{#attach_timegraph '{of_last:""60 seconds"",width:1400,height:400}'}}"" /> "
        )]
        public string EmailBodyTemplate { get; set; }

        [Seldevel.Settings.Setting("Alert \"{{AlertName}}\" fired for {{Host.FullDisplayName}} {{HistoryData}}")]
        public string EmailTextBodyTemplate { get; set; }

        /// <summary>
        /// Minimum number of seconds between two sent e-mails; 0 or less turns the throttle off, so
        /// every triggered alert sends.
        /// </summary>
        [Setting(0)]
        public double MaxEmailFrequency { get; set; }



        /// <summary>
        /// Set only after a successful send while MaxEmailFrequency is positive; DoSendEmailTask
        /// compares the current time against it to skip e-mails.
        /// </summary>
        public DateTime LastEmailDateTime { get; set; }

        /// <summary>
        /// Counts the alerts skipped by the throttle; the next e-mail that goes out copies it into
        /// the template data and resets it to zero.
        /// </summary>
        public int ConditionFailedCount { get; set; }

        /// <summary>
        /// A Mustache inline tag that renders one of the attach tags and reports each use through a
        /// callback, so the caller learns which attachments a template asks for while it renders.
        /// </summary>
        public class AttachTagDefinition : InlineTagDefinition
        {
            private Action<AttachToken> _tagProcessed;

            /// <summary>
            /// The tag is registered under "#" plus the name, so "attach_timegraph" matches
            /// {{#attach_timegraph ...}}; TagName keeps the name without "#" because attachment
            /// tokens and file names use it.
            /// </summary>
            public AttachTagDefinition(string tagName, Action<AttachToken> tagProcessed)
                : base("#" + tagName)
            {
                this.TagName = tagName;
                _tagProcessed = tagProcessed;
            }

            /// <summary>
            /// One optional argument, "content", holding the JSON parameter string; when it is left
            /// out, the empty default gives an empty parameter dictionary.
            /// </summary>
            protected override IEnumerable<TagParameter> GetParameters()
            {
                yield return new TagParameter("content")
                {
                    IsRequired = false,
                    DefaultValue = ""
                };
            }

            /// <summary>
            /// Each time the tag is met during rendering, its arguments are parsed and reported
            /// before the replacement text is written, so a tag used twice reports twice and relies
            /// on the de-duplication in DoSendEmailTask.
            /// </summary>
            public override void GetText(TextWriter writer, Dictionary<string, object> arguments, Scope context)
            {
                var argumentsJson = arguments["content"].ToString();

                // Blank content gives no parameters; otherwise Json.NET parses the object, which
                // also accepts unquoted keys such as of_last:"60 seconds" as the default templates
                // write them. Malformed JSON throws here and stops the rendering.
                var paramDict = string.IsNullOrWhiteSpace(argumentsJson)
                    ? new Dictionary<string, object>()
                    : JObject.Parse(argumentsJson).ToObject<Dictionary<string, object>>();

                if (_tagProcessed != null)
                {
                    _tagProcessed(new AttachToken
                    {
                        Token = this.TagName,
                        Params = paramDict
                    });
                }

                // Without a replacement string the tag renders as nothing, which is how the
                // plain-text body and the attach_data tag behave.
                writer.Write(this.ReplacementString ?? "");
            }

            /// <summary>
            /// Write-only from outside; CreateAttachmentFormatCompiler sets it in HTML mode so that
            /// image tags become a reference to the attachment file.
            /// </summary>
            public string ReplacementString { private get; set; }

            public string TagName { get; }
        }


        /// <summary>
        /// One node of the tree of template variable paths that BuildTemplateVariableTree builds
        /// from a type; Collapse flattens it into the path strings offered to template authors.
        /// </summary>
        public class TemplateVariableNode
        {
            public string Name { get; set; }
            public bool IsDataNode { get; set; }
            public bool IsHelper { get; set; }
            public IEnumerable<TemplateVariableNode> Children { get; set; }

            /// <summary>
            /// The root starts with an empty prefix, so top-level names appear with no leading dot.
            /// </summary>
            public IEnumerable<string> Collapse()
            {
                return Collapse("");
            }

            /// <summary>
            /// Depth-first walk. A normal node adds ".Name" to the prefix and yields that path if
            /// it is a data node. A helper node keeps the prefix and yields "Name prefix", for
            /// example helper ToHtml under "Notes" gives "ToHtml Notes". Children must not be null,
            /// because the foreach runs on every node.
            /// </summary>
            protected IEnumerable<string> Collapse(string prefix)
            {
                string newPrefix;

                if (!IsHelper)
                {
                    // Example: node "Host" with data child "PreferredName" gives "Host", then
                    // "Host.PreferredName"; only the child is yielded if "Host" is not a data
                    // node.
                    newPrefix = ((String.IsNullOrEmpty(prefix)) ? "" : prefix + ".") + Name;
                }
                else
                {
                    newPrefix = prefix;
                }

                if (IsDataNode)
                {
                    yield return !IsHelper ? newPrefix : Name + " " + prefix;
                }

                foreach (var child in Children)
                {
                    var childs = child.Collapse(newPrefix);
                    if (childs.Any())
                    {
                        foreach (var childValue in childs)
                        {
                            yield return childValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The field is internal, so code outside this class can read or set it.
        /// </summary>
        internal DateTime _nextRetry = DateTime.MinValue;

        /// <summary>
        /// Host-supplied factories. CreatePlatformCanvas must be assigned before graph attachments
        /// are made, and PP2ExportPlatformInfo before a data attachment, because GetScreenshot and
        /// CreateFromToken call them without a null check.
        /// </summary>
        public delegate IImageCanvas CreatePlatformCanvasDelegate(NGraphics.Size size);
        public delegate void PP2ExportPlatformInfoDelegate(out string machineInfo, out ExportPlatform platform, out string os, out string build);
        [MetaSettingIgnore]
        public CreatePlatformCanvasDelegate CreatePlatformCanvas { get; set; }

        [MetaSettingIgnore]
        public PP2ExportPlatformInfoDelegate PP2ExportPlatformInfo { get; set; }

        /// <summary>
        /// Builds a compiler that knows all four attach tags, each reporting to
        /// attachmentTokenFound. Only in HTML mode are the graph tags given a replacement text; the
        /// data tag writes nothing in either mode.
        /// </summary>
        private FormatCompiler CreateAttachmentFormatCompiler(bool isHtml, Action<AttachToken> attachmentTokenFound = null)
        {

            var attachTagDefinitions = new[]
            {
                new AttachTagDefinition(ALERT_ATTACH_DATA_KEY,
                    attachmentTokenFound),
                new AttachTagDefinition(ALERT_ATTACH_TIMEGRAPH_KEY,
                    attachmentTokenFound),
                new AttachTagDefinition(ALERT_ATTACH_TRACEGRAPH_KEY,
                    attachmentTokenFound),
                new AttachTagDefinition(ALERT_ATTACH_TIMEGRAPH_AND_TRACEGRAPH_KEY,
                    attachmentTokenFound),
            }.ToList();

            if (isHtml)
            {
                foreach (
                    var att in attachTagDefinitions.Where(a => a.TagName != ALERT_ATTACH_DATA_KEY))
                {
                    // Uses the Collector property, so it must already be set before an HTML
                    // compiler is built; the name matches the one CreateFromToken later gives the
                    // attachment, which ties the body reference to the file.
                    var filename = GetAttachmentFilename(Collector, att.TagName);

                    att.ReplacementString = string.Format(
                        @"#divcid{{{0}}}",
                        global::Utils.EditorTokenSelectionType.QuoteForm(filename)
                    );
                }
            }

            var compiler = new FormatCompiler();

            attachTagDefinitions.ForEach(t => compiler.RegisterTag(t, true));

            return compiler;
        }

        /// <summary>
        /// File name of the attachment a tag gives for a session, e.g.
        /// "example.com_attach_timegraph.png": the same session and tag always give the same name,
        /// so the HTML body can point at an attachment that is made after it renders.
        /// </summary>
        private static string GetAttachmentFilename(ICollector collector, string tagName)
        {
            // Prefers the target host's preferred name, then the collector's original target, then
            // an empty string, so a missing collector still yields a name such as
            // "_attach_data.pp2".
            var target = collector?.TargetHost?.PreferredName ?? collector?.OriginalTarget ?? string.Empty;
            var extension = tagName == ALERT_ATTACH_DATA_KEY ? ".pp2" : ".png";
            return global::Utils.XmlFileSelectionType.GetSafeFilename(target + "_" + tagName) + extension;
        }

        /// <summary>
        /// Renders a template for the host of a given session. As a side effect it sets the
        /// Collector and Host properties from the session and host IDs, and it discards the attach
        /// tokens, so no attachment is made. The null data source leaves the choice of data to the
        /// RenderTemplate overload.
        /// </summary>
        public string RenderTemplate(string template, string sessionID, int hostID, bool isHtml, bool allowParsingFailure)
        {
            var collectorID = PingServer.GetCollectorIDBySessionID(sessionID);
            Collector = ControlAttribute.RegisterCommand(PingServer.GetCollectorByID(collectorID));
            Host = Collector.GetHost(hostID) as Host;

            var compiler = CreateAttachmentFormatCompiler(isHtml,
                f => { });

            return RenderTemplate(template, null, compiler, false);
        }

        /// <summary>
        /// Order matters here: the throttle check comes first, then the subject, the HTML body and
        /// the text body render, each body collecting attach tokens. The tokens are de-duplicated,
        /// turned into attachments, and the mail is sent.
        /// </summary>
        private async Task DoSendEmailTask(IPingServer pingServer, ILicenseService licenseService, IAlertSystem alertSystem)
        {
            if (MaxEmailFrequency > 0)
            {
                // Example: MaxEmailFrequency 300 and last e-mail at 10:00:00; an alert at 10:02:00
                // is earlier than 10:05:00, so it only increments ConditionFailedCount.
                if (DateTime.Now < LastEmailDateTime.Add(TimeSpan.FromSeconds(MaxEmailFrequency)))
                {
                    ConditionFailedCount++;
                    return;
                }
            }

            var attachTokens = new List<AttachToken>();

            var defaultTemplateDataSource = CreateDefaultTemplateDataSource();

            var cfg = Alert.Condition.GetConfig();

            var templateDataSource = EmailAlertTemplateDataSource.Create(defaultTemplateDataSource, cfg);
            if (ConditionFailedCount > 0)
            {
                templateDataSource.ConditionFailedCount = ConditionFailedCount;
                // The count covers the alerts skipped since the last sent e-mail.
                ConditionFailedCount = 0;
            }

            // The subject gets no data source and no compiler, so attach tags are not registered
            // for it and add no attachments.
            var subject = RenderTemplate(EmailSubjectTemplate, null, null, true);

            var compiler = CreateAttachmentFormatCompiler(true,
                token => { attachTokens.Add(token); });

            var body = RenderTemplate(EmailBodyTemplate, templateDataSource, compiler, false);

            var textBodyCompiler = CreateAttachmentFormatCompiler(false,
                token => { attachTokens.Add(token); });

            // Set after the HTML body has rendered and before the text body, so the same data
            // source serves the HTML render first and the plain render second.
            templateDataSource.IsHtml = false;

            var textBody = RenderTemplate(EmailTextBodyTemplate, templateDataSource, textBodyCompiler, false);

            // A tag used in both bodies with the same parameters yields one attachment; with
            // different parameters the tokens differ and both are created, which gives two files
            // under the same name.
            attachTokens = attachTokens.Distinct(new AttachTokenComparer()).ToList();

            var attachments = new List<SmtpAttachment>();

            foreach (var attachToken in attachTokens)
            {
                // An attachment that fails does not stop the e-mail: its error is appended to both
                // bodies and the remaining tokens are still processed.
                try
                {
                    var attachment = CreateFromToken(attachToken, pingServer, licenseService, templateDataSource);

                    if (attachment != null)
                    {
                        attachments.Add(attachment);
                    }
                }
                catch (Exception ex)
                {
                    var innerEx = ex;

                    //get down to the real exception
                    while (innerEx.WrappedException() != null && innerEx.InnerException != null)
                    {
                        innerEx = innerEx.InnerException;
                    }

                    textBody += $" attachment {attachToken.Token}:{innerEx.Message}";
                    body += $"<br/>attachment {attachToken.Token}:{innerEx.Message}<br/>";
                }
            }

            await SmtpUtil.SendEmail(
                alertSystem.EmailSettings,
                SendEmailTo,
                subject,
                textBody,
                body,
                attachments
            );
            // Only a completed send updates the timestamp; if SmtpUtil.SendEmail throws, the
            // throttle window does not restart.
            if (MaxEmailFrequency > 0)
            {
                LastEmailDateTime = DateTime.Now;
            }

        }

        /// <summary>
        /// Two tokens are equal when their tag names match and their parameters render to the same
        /// "key:value" string in enumeration order, so {a:1,b:2} and {b:2,a:1} count as different.
        /// </summary>
        private class AttachTokenComparer : IEqualityComparer<AttachToken>
        {
            public AttachTokenComparer()
            {
            }

            private string CollapseParams(Dictionary<string, object> dict)
            {
                var s = ",";

                return String.Join(s,
                    dict.Select(p => $"{p.Key}:{p.Value}"));
            }

            public bool Equals(AttachToken x, AttachToken y)
            {
                if (x.Token == y.Token)
                {
                    return CollapseParams(x.Params) == CollapseParams(y.Params);
                }

                return false;
            }

            public int GetHashCode(AttachToken obj)
            {
                // A constant hash puts every token in the same bucket, so Distinct decides by
                // Equals alone, comparing each token with those already kept.
                return 0;
            }
        }

        /// <summary>
        /// Maps a token to an attachment: the three graph tags become a PNG screenshot, attach_data
        /// becomes an export stream, and any other token gives null, which the caller skips.
        /// </summary>
        private SmtpAttachment CreateFromToken(AttachToken attachToken, IPingServer pingServer, ILicenseService licenseService, AlertTemplateDataSource templateDataSource)
        {
            if (attachToken.Token == ALERT_ATTACH_TIMEGRAPH_KEY ||
                attachToken.Token == ALERT_ATTACH_TIMEGRAPH_AND_TRACEGRAPH_KEY ||
                attachToken.Token == ALERT_ATTACH_TRACEGRAPH_KEY)
            {
                // Default window when of_last is absent; a given of_last is parsed by
                // TimeSpanParser, and a string it cannot parse fails this attachment only.
                var ofLast = TimeSpan.FromMinutes(60);

                if (attachToken.Params.TryGetValue("of_last", out var ofLastArg))
                {
                    ofLast = Utils.TimeSpanParser.TimeSpanFromString(ofLastArg.ToString());
                }

                double sizeWidth = DEFAULT_IMAGE_WIDTH;
                double sizeHeight = DEFAULT_TIMEGRAPH_HEIGHT;

                if (attachToken.Params.TryGetValue("width", out var sizeWidthObj))
                {
                    sizeWidth = Convert.ToDouble(sizeWidthObj);
                }
                if (attachToken.Params.TryGetValue("height", out var sizeHeightObj))
                {
                    sizeHeight = Convert.ToDouble(sizeHeightObj);
                }

                // Flags from the tag: attach_timegraph sets only the time graph, attach_tracegraph
                // only the trace graph, and attach_timegraph_and_tracegraph both, so at least one
                // is always true here.
                return GetScreenshot(ofLast, sizeWidth, sizeHeight,
                    pingServer,
                    licenseService,
                    templateDataSource,
                    attachToken.Token == ALERT_ATTACH_TIMEGRAPH_KEY || attachToken.Token == ALERT_ATTACH_TIMEGRAPH_AND_TRACEGRAPH_KEY,
                    attachToken.Token == ALERT_ATTACH_TRACEGRAPH_KEY || attachToken.Token == ALERT_ATTACH_TIMEGRAPH_AND_TRACEGRAPH_KEY,
                    GetAttachmentFilename(templateDataSource.Collector, attachToken.Token)
                    );
            }
            else if (attachToken.Token == ALERT_ATTACH_DATA_KEY)
            {
                string machineInfo;
                ExportPlatform platform;
                string os;
                string build;

                PP2ExportPlatformInfo(out machineInfo, out platform, out os, out build);

                // Machine information stays in the export only when the current license is in free
                // mode; otherwise it is replaced by an empty string.
                if (!licenseService.GetCurrent().IsFreeMode())
                {
                    machineInfo = string.Empty;
                }

                // -1 is passed on when the tag gives no setting_level; a given value goes through
                // Convert.ToInt32, so "2" or 2 both work.
                var settingsLevel = -1;

                if (attachToken.Params.TryGetValue("setting_level", out var ofLastArg))
                {
                    settingsLevel = Convert.ToInt32(ofLastArg);
                }

                // The data export defaults to the last "+60 seconds" of the collector's data:
                // Start lies the parsed span before End.
                string tspan = "+60 seconds";

                if (!attachToken.Params.TryGetValue("of_last", out var histLast))
                {
                    histLast = tspan;
                }


                var defaultTemporals = templateDataSource.Collector.GetDataTemporals();

                TimeSpan history = Utils.TimeSpanParser.TimeSpanFromString(histLast.ToString());
                // Example: if the data ends at 12:00:00 and of_last parses to 60 seconds, the
                // range runs from 11:59:00 to 12:00:00, both kept as ticks.
                FocusRange range = new FocusRange
                {
                    End = defaultTemporals.End.Ticks,
                    Start = defaultTemporals.End.Subtract(history).Ticks
                };

                var name = GetAttachmentFilename(templateDataSource.Collector, attachToken.Token);
                var filename = $"{name}";
                var stream = new MemoryStream();

                // The export is written into the in-memory stream, which then has its position set
                // to 0 so the mail sender reads it from the start.
                PP2Exporter.RegisterCommand(ControlAttribute.RegisterCommand(templateDataSource.Collector),
                    stream,
                    machineInfo,
                    platform,
                    os,
                    build,
                    settingsLevel,
                    range);

                stream.Position = 0;


                return new SmtpAttachment
                {
                    FileName = filename,
                    DataStream = stream
                };
            }

            return null;
        }

        /// <summary>
        /// Draws graphs off-screen: it builds a MainModel for the collector, points its focus and
        /// time-graph periods at the last ofLast before the data end, renders the requested graphs
        /// onto a platform canvas, and returns the canvas as a PNG stream.
        /// </summary>
        private SmtpAttachment GetScreenshot(TimeSpan ofLast, double sizeWidth, double sizeHeight,
            IPingServer pingServer, ILicenseService licenseService, AlertTemplateDataSource templateDataSource,
            bool includeTimegraph, bool includeTracegraph,
            string fileName
            )
        {

            // Blocks on the asynchronous calls; this method is synchronous and runs inside
            // DoSendEmailTask's attachment loop.
            var statDefs = pingServer.GetAllHostStatDefs().GetAwaiter().GetResult();
            bool magnetoOk = pingServer.IsMagnetoEnabledAsync().GetAwaiter().GetResult();

            var aspectSet = new StatDefList(statDefs);


            var dsx = ConnectionDictionary.IncreaseConnection(LicenseScope.previousAddress, licenseService.GetCurrent().EffectiveMode, magnetoOk, null);

            dsx.StatDefs = aspectSet;

            var displaySettings = DisplaySettings.GetDefaults();

            // The scheduling callback runs each action at once and ignores the delay, so work the
            // model schedules happens synchronously during the calls below.
            MainModel h = new MainModel(pingServer, licenseService, displaySettings, new GeneralSettings(), dsx,
                (Action action, TimeSpan delay) => action());
            // Errors the model reports through DisconnectCondition are passed on to
            // TriggerContextException.
            h.DisconnectCondition += (Exception ex) =>
            {
                TriggerContextException(ex);
            };


            h.GeneratePackage(templateDataSource.Collector, false);


            var range = h.SplitAspect();

            h.rd.DefaultFocusPeriod = ofLast;
            h.rd.FocusPeriod = ofLast;

            h.rd.TimeGraphPeriod = ofLast;
            // The time graph ends at the last data point and spans ofLast, for example a range
            // ending at 12:00 with ofLast of 60 minutes shows 11:00 to 12:00.
            h.rd.TimeGraphRightTime = range.End;
            h.rd.MostRecentTrace = range.End;
            h.rd.OldestTrace = range.Start;


            ProcessTrace trace = null;
            ProcessViewModel processViewModel = null;

            try
            {

                if (includeTimegraph)
                {
                    trace = h.SearchResource(templateDataSource.Host);
                    // One plotted point per pixel of width, for example 1400 points for the
                    // default width; the cast drops any fraction.
                    trace.PlotPointCount = (int) sizeWidth;
                    trace.DisableFunction(true);
                }

                if (includeTracegraph)
                {
                    processViewModel = h.TraceGraphViewModel;

                    processViewModel.DisposeWindow(range.End);
                }

                ImageServer uriImageGenerator = new ImageServer(h, processViewModel);
                Stream imageStream;
                IImageCanvas canvas = null;

                // In the combined case the canvas is created inside the designer callback, so the
                // variable is only set once RebuildBuilder invokes it; the scale of 1 leaves the
                // drawing size as given.
                if (includeTimegraph && includeTracegraph)
                {
                    uriImageGenerator.RebuildBuilder(sizeWidth, sizeHeight,
                        dsx,
                        null,
                        new ImageServer.ImageDesigner((width, height) =>
                        {
                            int scale = 1;

                            canvas = CreatePlatformCanvas(new NGraphics.Size(width * scale, height * scale));

                            canvas.Scale(scale);
                            return canvas;
                        })
                    );
                }
                else if (includeTracegraph)
                {
                    // The trace-only image takes its height from CloseNode rather than sizeHeight,
                    // so the height parameter has no effect for attach_tracegraph.
                    var traceImageSize = new NGraphics.Size(sizeWidth, uriImageGenerator.CloseNode());
                    canvas = CreatePlatformCanvas(traceImageSize);
                    uriImageGenerator.AttachView(canvas, traceImageSize, dsx, null);
                }
                else if (includeTimegraph)
                {
                    var size = new NGraphics.Size(sizeWidth, sizeHeight);
                    canvas = CreatePlatformCanvas(size);

                    uriImageGenerator.ClosePciture(trace, canvas, size);
                }

                imageStream = new MemoryStream();
                // Assumes one branch above assigned canvas, which holds because CreateFromToken
                // always sets at least one flag.
                canvas.GetImage().SaveAsPng(imageStream);
                imageStream.Position = 0;

                return new SmtpAttachment()
                {
                    FileName = fileName,
                    DataStream = imageStream
                };
            }
            finally
            {
                // Runs on success and on failure, so the trace and the view model are released
                // even when drawing throws.
                processViewModel?.FreeFunction();
                trace?.Dispose();
            }
        }

        public Task SendEmailAsync()
        {
            return DoSendEmailTask(PingServer, LicenseService, AlertSystem);
        }

        /// <summary>
        /// Sends synchronously on a thread-pool thread and reports the result as a string: null on
        /// success, or the message of the deepest wrapped exception on failure.
        /// </summary>
        public override string PerformTestAlert()
        {
            try
            {
                Task.Run(() => SendEmailAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                var innerEx = ex;

                while (innerEx.WrappedException() != null && innerEx.InnerException != null)
                {
                    innerEx = innerEx.InnerException;
                }

                return innerEx.Message;
            }

            return null;
        }

        public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // The description is set before the work is handed to the shared servicer, so it reads
            // "email sent" whatever happens afterwards.
            this.LastPerformResultDescription = $"email sent to {SendEmailTo}";
            Servicer.Value.IncreaseConnection(this);
        }

        protected override void PerformStart()
        {
        }

        protected override void PerformStop()
        {
            Servicer.Value.QuoteForm(this);
        }

        /// <summary>
        /// Returns a JSON object mapping each template variable path to its "{{path}}" form,
        /// followed by example attach tags mapped to a short description.
        /// </summary>
        public string GetTemplateVariables()
        {
            var contextType = typeof(EmailAlertTemplateDataSource);
            var dict = BuildTemplateVariableList(contextType).ToDictionary(x => x, x => "{{" + x + "}}");

            dict.Add("{{attach_timegraph '{of_last:\"+60 seconds\", width:1400, height:400}'}}", "Generate a time graph to the email");

            dict.Add("{{attach_tracegraph '{of_last:\"+60 seconds\", width:1400, height:400}'}}", "Add a trace graph to the email");

            dict.Add("{{attach_timegraph_and_tracegraph '{of_last:\"+60 seconds\", width:1400, height:400}'}}", "Add a trace graph and time graph to the email");

            dict.Add("{{attach_data '{of_last:\"+60 seconds\", samples:60}'}}", "Add a trace graph and time graph to the email");

            return JsonConvert.SerializeObject(dict);
        }

        /// <summary>
        /// Reflects over a type to build the variable tree. String, DateTimeOffset, enum and
        /// decimal are data leaves. Dictionary&lt;string,string&gt; is a data node whose children
        /// are helper names. Every other type is a non-data node with one child per public
        /// property, except those marked ClientDictionary.
        /// </summary>
        private TemplateVariableNode BuildTemplateVariableTree(Type objectType, string name)
        {
            TemplateVariableNode pair = null;

            if (objectType == typeof(string) ||
                objectType == typeof(DateTimeOffset) ||
                objectType == typeof(DateTimeOffset?) ||
                objectType.GetTypeInfo().IsEnum ||
                objectType == typeof(Decimal))
            {
                pair = new TemplateVariableNode()
                {
                    Name = name,
                    IsDataNode = true,
                    Children = Enumerable.Empty<TemplateVariableNode>()
                };
            }
            else if (objectType == typeof(Dictionary<string, string>))
            {
                string[] availableHelpers = new string[]
                   {
                       "ToHtml",
                       "ToShortDateTime",
                       "ToDateTime",
                       "ToLongDateTime",
                       "ToShortTime",
                       "ToLongTime",
                    };

                var childList = new List<TemplateVariableNode>();

                pair = new TemplateVariableNode()
                {
                    Name = name,
                    IsDataNode = true,
                    Children = childList
                };


                foreach (var helper in availableHelpers)
                {
                    // These children are not flagged IsHelper, so Collapse gives paths such as
                    // "Fields.ToHtml" for a property named Fields.
                    childList.Add(new TemplateVariableNode()
                    {
                        Name = helper,
                        IsDataNode = true,
                        Children = Enumerable.Empty<TemplateVariableNode>(),
                    }
                    );
                }
            }
            else
            {
                var childList = new List<TemplateVariableNode>();


                pair = new TemplateVariableNode()
                {
                    Name = name,
                    IsDataNode = false,
                    Children = childList
                };

                // Grouping by name keeps only the first property of each name, so a property
                // hidden by a same-named one in a derived type does not make ToDictionary throw.
                var properties = objectType.GetTypeInfo().GetProperties()
                    .Where(x => !x.IsDefined(typeof(ClientDictionaryAttribute)))
                    .ToList()
                    .GroupBy(x => x.Name)
                    .ToList()
                    .ToDictionary(x => x.First().Name, x => x.First().PropertyType);

                foreach (var prop in properties)
                {
                    var entry = BuildTemplateVariableTree(prop.Value, prop.Key);

                    if (entry != null)
                    {
                        childList.Add(entry);
                    }
                };

            }

            return pair;
        }

        /// <summary>
        /// Collapses the tree of each top-level property into one flat list, for example
        /// "AlertName" and "Host.PreferredName". Unlike BuildTemplateVariableTree, it does not
        /// group same-named properties before ToDictionary.
        /// </summary>
        private IEnumerable<string> BuildTemplateVariableList(Type contextType)
        {
            var properties = contextType.GetTypeInfo().GetProperties()
                .Where(x => !x.IsDefined(typeof(ClientDictionaryAttribute))).ToDictionary(x => x.Name, x => x.PropertyType);

            var result = new List<string>();

            foreach (var prop in properties)
            {
                var node = (BuildTemplateVariableTree(prop.Value, prop.Key));

                if (node != null)
                {
                    result.AddRange(node.Collapse());
                }
            }

            return result;
        }
    }
}
