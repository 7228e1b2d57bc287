/*
 * Renders a trace report as one image on an NGraphics ICanvas. RebuildBuilder first adds up the
 * height of each band: the header, the column grid, one time graph per hop, the comment lines and
 * the footer. It then asks the caller's ImageDesigner delegate for a canvas of exactly that size
 * and paints the bands from top to bottom, moving the origin down with Translate after each band.
 * AttachView draws the grid rows, hop badges, an optional totals row and a latency chart column.
 * ClosePciture runs a fixed sequence of virtual painters for each hop graph. The painters share
 * the margins in jo, which ListRegistry recomputes from text metrics before each graph, and they
 * bracket their transforms with SaveState/RestoreState.
 */
using Seldevel;
using System;
using System.Linq;
using Seldevel.Model;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using NGraphics;
using Jint;
using MimeKit;
using Seldevel.ViewModel;
using Seldevel.Properties;
using Utils;
using Seldevel.Licensing;
using MagHubClient;
using LocalizationResources;

namespace CoreLib
{
    public partial class ImageServer
    {
        private const double ThinLineWidth = 1.0;
        private const double BarWidth = 1.0;
        private const double LabelMargin = 2.0;
        /// <summary>
        /// Length of each dash and of each gap in the dashed latency gridlines, and the modulus
        /// used to set the dash phase in DisconnectCondition.
        /// </summary>
        private const double DashLength = 7.0;
        /// <summary>
        /// Height in pixels of one text row. It is used for the comment lines, for grid rows
        /// through SelectEmulator and for FooterHeight.
        /// </summary>
        private const double RowHeight = 22.0;
        /// <summary>
        /// Height of the header band returned by QuoteForm. ShowIcon also uses half of it to centre
        /// the latency legend vertically.
        /// </summary>
        private const double HeaderHeight = 66.0;
        private const double FooterHeight = RowHeight;
        
        /// <summary>
        /// Margins around each hop graph's plot area, as the painters use them: previousAddress on
        /// the left, dataMap on the right, categoryEnabled at the top and reasonEnabled at the
        /// bottom. ClosePciture subtracts all four from the cell size to get the plot size.
        /// </summary>
        public FileSet jo;
        /// <summary>
        /// Taken from page.TgvmCollection. It supplies the hops to draw, the ForSummary switch
        /// between summary and single-target layouts, and the license mode shown in the footer.
        /// </summary>
        private ReferenceEventArgs traceView;
        /// <summary>
        /// Source of the grid rows, the target host, the focus time range, MaxRouteLatency and the
        /// FinalDestinationReached flag used by the header and the grid.
        /// </summary>
        private ProcessViewModel traceLayout;
        /// <summary>
        /// Holds the warn and critical latency thresholds and the packet-loss scaling settings that
        /// every band and bar in this class is measured against.
        /// </summary>
        private Seldevel.Settings.DisplaySettings displaySettings;
        private PageInfo page;
        private const int FontSize = 12;

        /// <summary>
        /// Captures the page and layout and caches the page's trace view and display settings. All
        /// four margins start at 20 so that jo has usable values before ListRegistry overwrites
        /// them from measured text.
        /// </summary>
        public ImageServer(PageInfo page, ProcessViewModel layout)
        {
            jo = new FileSet
            {
                reasonEnabled = 20,
                categoryEnabled = 20,
                previousAddress = 20,
                dataMap = 20
            };
            
            traceLayout = layout;
            this.page = page;
            traceView =  this.page.TgvmCollection;
            displaySettings = this.page.io;
        }

        /// <summary>
        /// Shared 12-point font used for nearly all text. PluginSite.ShowIcon picks between two
        /// face names obtained from EditorOptions.RegisterCommand. Being static, the choice is made
        /// once when the type initialises.
        /// </summary>
        public static Font jp = PluginSite.ShowIcon
            ? new Font(EditorOptions.RegisterCommand(2048), 12)
            : new Font(EditorOptions.RegisterCommand(2033), 12);

        /// <summary>
        /// 13-point variant of the same face choice. The header uses it only for the host name and
        /// address values, so they stand out from their labels.
        /// </summary>
        public static Font jq = PluginSite.ShowIcon
            ? new Font(EditorOptions.RegisterCommand(2048), 13)
            : new Font(EditorOptions.RegisterCommand(2033), 13);

        /// <summary>
        /// Height of the column grid: RowCount data rows plus two more rows of SelectEmulator
        /// height. AttachView uses those two rows for the column header and for the totals row
        /// drawn below the data. For example, 10 rows at 22 px give 12 × 22 = 264.
        /// </summary>
        public double CloseNode()
        {
            return (traceLayout.RowCount + 2)*SelectEmulator();
        }

        /// <summary>
        /// Canvas factory supplied by the caller. RebuildBuilder calls it exactly once, after
        /// measuring, with the final width and the summed height.
        /// </summary>
        public delegate ICanvas ImageDesigner(double width, double height);

        /// <summary>
        /// Builds the whole image. Each section draws at its own local origin, so the Translate
        /// after each section is what stacks them; dropping or reordering one would overlap the
        /// bands. hubHeight is the height given to each hop graph.
        /// </summary>
        public void RebuildBuilder(
            double width,
            double hubHeight,
            ConnectionEditor columnDefinitions,
            BuilderList columnStates,
            ImageDesigner createCanvas)
        {
            // 1. Getting each hub on each line the result got through (meaning we have the 
            // complete path to the host that produced this result)
            var hubs = traceView.TestXmlFile().OrderBy(h => h.HopNumber).ToList();

            // Despite its name, this holds the pixel height of the comment section (count ×
            // RowHeight), not a count. With no hubs, comments falls back to
            // DirectoryEditor.reasonEnabled and no height is reserved for it.
            var maxNumOfComments = 0.0;
            var comments = DirectoryEditor.reasonEnabled;
            if (hubs.Count > 0)
            {
                // Comments come only from the first hop after sorting by HopNumber. The true
                // argument selects the list printed as text lines; DrawCommentMarkers calls the
                // same method with false. For example, 3 comments reserve 3 × 22 = 66 px.
                comments = hubs[0].SortProcess(true);
                maxNumOfComments = comments.Count*RowHeight;
            }

            // 2. Calculate required size of image
            var headerHeight = QuoteForm();
            // This local holds the column-grid height from CloseNode, not the page footer; the
            // bottom strip of the page is legendHeight from InsertToolbar.
            var footerHeight = CloseNode();
            var resultsPerHub = hubHeight;
            var hubsHeight = hubs.Count*resultsPerHub;
            var legendHeight = InsertToolbar();
            var totalHeight = headerHeight + footerHeight + hubsHeight + legendHeight
                + maxNumOfComments;

            // 3. Get the image object
            var canvas = createCanvas(width, totalHeight);
            
            // 4. Paint the background
            canvas.SaveState();
            // The whole canvas is filled with the page background before anything else, inside
            // Save/Restore so the fill leaves no state behind.
            canvas.FillRectangle(0, 0, width, totalHeight, CommandSite.RegisterCommand(PathContext.reasonAvailable));
            canvas.RestoreState();

            // 5. Paint the header
            ShowIcon(canvas, new Size(width, headerHeight));
            // Moves the origin below the header so that AttachView draws its grid starting at
            // local y = 0.
            canvas.Translate(0, headerHeight);

            // 6. Paint the column names row
            AttachView(canvas, new Size(width, footerHeight), columnDefinitions, columnStates);
            canvas.Translate(0, footerHeight);

            // 7. Each hub row
            for (var i = 0; i < hubs.Count; i++)
            {
                // Each hop graph is drawn at the current origin in ascending HopNumber order, with
                // no spacing between graphs.
                ClosePciture(hubs.ElementAt(i), canvas, new Size(width, hubHeight));
                canvas.Translate(0, hubHeight);
            }

            // 8. The trace comments
            if (comments != null)
            {
                // Comments print oldest first, one per RowHeight line. Each line joins the local
                // date text, a separator string and the comment contents through
                // GroupManager.RegisterCommand. The rectangle's Y sits near the bottom of the row,
                // matching the way this class adds the text height to Y elsewhere.
                foreach (var comment in comments.OrderBy(c => c.Date))
                {
                    var line = GroupManager.RegisterCommand(comment.Date.ToLocalTime().ToString(), EditorOptions.RegisterCommand(1743), comment.Contents);
                    canvas.DrawText(line, new Rect(4, RowHeight - 3, width, RowHeight), jp,
                        TextAlignment.Left, null, new SolidBrush(Colors.Black));
                    canvas.Translate(0, RowHeight);
                }
            }

            // 9. The legend
            SearchStore(canvas, new Size(width, legendHeight));
        }

        private void RoundPosition(Rect rect)
        {
            rect.X = Math.Round(rect.X);
            rect.Y = Math.Round(rect.Y);
        }

        /// <summary>
        /// Returns only the measured width of text in the given font. ProcessResource passes it as
        /// the measuring callback so that tick labels can be spaced by their real width.
        /// </summary>
        protected virtual double RegisterCommand(ICanvas canvas, Font font, string text)
        {
            return canvas.MeasureText(text, font).Width;
        }

        #region Grid
        /// <summary>
        /// Appends a dashed line to path: a dash of dashLength, then a gap of the same length,
        /// repeated. The line counts as horizontal when both Y values are equal; otherwise it runs
        /// vertically at from.X. offset shifts where the first dash starts, and the last dash is
        /// clipped at end. For example, 0 to 20 with dash 7 gives dashes 0–7 and 14–20. When start
        /// is not below end, nothing is added.
        /// </summary>
        protected virtual void IncreaseConnection(List<PathOp> path, Point from, Point to, double dashLength, double offset = 0)
        {
            var horizontal = from.Y == to.Y;
            var start = horizontal ? from.X + offset : from.Y + offset;
            var end = horizontal ? to.X : to.Y;

            for (var x = start; x < end; x += dashLength*2)
            {
                var nextX = Math.Min(x + dashLength, end);
                if (horizontal)
                {
                    path.Add(new MoveTo(x, from.Y));
                    path.Add(new LineTo(nextX, from.Y));
                }
                else
                {
                    path.Add(new MoveTo(from.X, x));
                    path.Add(new LineTo(from.X, nextX));
                }
            }
        }
        #endregion
        
        #region Header
        /// <summary>
        /// Height of the header band; 66 unless a subclass overrides it.
        /// </summary>
        protected virtual double QuoteForm()
        {
            return HeaderHeight;
        }

        /// <summary>
        /// Paints the header. A column of labels is right-aligned to a shared edge, and each
        /// label's value starts just right of that edge on the same line. In summary mode the
        /// labels and values describe the summary and its host count; otherwise they show the
        /// target host's name and IP. A three-colour latency legend is drawn at the right.
        /// </summary>
        protected virtual void ShowIcon(ICanvas canvas, Size size)
        {
            var traceTypeString = traceView.ForSummary ? Strings.ScreenShotHeaderSummaryLabel : Strings.ScreenShotHeaderTargetLabel;
            var traceTypeMetrics = canvas.MeasureText(traceTypeString, jp);
            var hostLabelString = traceView.ForSummary ? Strings.ScreenShotHeaderSummaryTargetCountLabel : Strings.ScreenShotHeaderIPLabel;
            var hostLabelMetrics = canvas.MeasureText(hostLabelString, jp);
            var samplesTimedString = Strings.ScreenShotHeaderSamplesTimed;
            var samplesTimedLabelMetrics = canvas.MeasureText(samplesTimedString, jp);

            string hostName;
            string hostAddress;
            if (traceView.ForSummary)
            {
                // In summary mode the value shows the overview's name and its number of hosts.
                // When ServerStack.RegisterCommand returns null, a fixed text from EditorOptions
                // is shown with an empty address line.
                var overview = ServerStack.RegisterCommand(page);
                if (overview != null) {
                    hostName = overview.Name;
                    var numOfHosts = overview.SelectEmulator().Count;
                    hostAddress = numOfHosts.ToString();
                }
                else
                {
                    hostName = EditorOptions.RegisterCommand(1746);
                    hostAddress = string.Empty;
                }
            }
            else
            {
                hostName = traceLayout.GetTargetHost().PreferredName;
                hostAddress = traceLayout.GetTargetHost().IPAddress.ToString();
            }

            var hostNameMetrics = canvas.MeasureText(hostName, jq);
            var hostAddressMetrics = canvas.MeasureText(hostAddress, jq);

            // Shows the focus range as local times in one EditorOptions format, joined by an
            // EditorOptions separator string.
            var samples = $"{traceLayout.GraphTemporals.FocusLeftTime.ToLocalTime().ToString(EditorOptions.RegisterCommand(1898))}{EditorOptions.RegisterCommand(1901)}{traceLayout.GraphTemporals.FocusRightTime.ToLocalTime().ToString(EditorOptions.RegisterCommand(1898))}";
            var samplesMetrics = canvas.MeasureText(samples, jp);
            
            // The padding is half the label text height. The shared right edge is the wider of the
            // samples label and the trace-type label, plus that padding. For example, widths 80
            // and 60 with height 14 give padding 7 and an edge at x 87, so the trace-type label
            // starts at 27.
            var horizontalPadding = traceTypeMetrics.Size.Height / 2;
            var keyValueXposition = Math.Max(samplesTimedLabelMetrics.Width, traceTypeMetrics.Width) + horizontalPadding;

            // Y is the text height plus padding. This class adds the text height to Y in the same
            // way throughout, so the first line starts one padding below the top.
            var traceTypeLabelPosition = new Rect(
                keyValueXposition - traceTypeMetrics.Width,
                traceTypeMetrics.Size.Height + horizontalPadding,
                traceTypeMetrics.Width,
                traceTypeMetrics.Size.Height
            );
            canvas.DrawText(traceTypeString, traceTypeLabelPosition, jp, TextAlignment.Left, null, BookmarkTree.reasonEnabled);
            
            var hostLabelPosition = new Rect(
                keyValueXposition - hostLabelMetrics.Width,
                traceTypeLabelPosition.Bottom + horizontalPadding,
                hostLabelMetrics.Width,
                hostLabelMetrics.Size.Height
            );
            canvas.DrawText(hostLabelString, hostLabelPosition, jp, TextAlignment.Left, null, BookmarkTree.reasonEnabled);
            
            // Y is one text height plus padding below the host label, which keeps the three label
            // lines evenly spaced.
            var samplesLabelPosition = new Rect(
                keyValueXposition - samplesTimedLabelMetrics.Width,
                hostLabelPosition.Y + traceTypeMetrics.Size.Height + horizontalPadding,
                samplesTimedLabelMetrics.Width,
                samplesTimedLabelMetrics.Size.Height
            );
            canvas.DrawText(samplesTimedString, samplesLabelPosition, jp, TextAlignment.Left, null, BookmarkTree.reasonEnabled);
            
            // All values start one padding to the right of the label edge and reuse each label's
            // Y, so every pair lines up.
            var x = keyValueXposition + horizontalPadding;
            
            var traceTypePosition = new Rect(
                x,
                traceTypeLabelPosition.Y,
                hostNameMetrics.Width,
                hostNameMetrics.Size.Height
            );
            canvas.DrawText(hostName, traceTypePosition, jq, TextAlignment.Left, null, BookmarkTree.reasonEnabled);
            
            var hostLabelAdress = new Rect(
                x,
                hostLabelPosition.Y,
                hostAddressMetrics.Width,
                hostAddressMetrics.Size.Height
            );
            canvas.DrawText(hostAddress, hostLabelAdress, jq, TextAlignment.Left, null, BookmarkTree.reasonEnabled);

            var dateTime = new Rect(
                x,
                samplesLabelPosition.Y,
                samplesMetrics.Width,
                samplesMetrics.Size.Height
            );
            canvas.DrawText(samples, dateTime, jp, TextAlignment.Left, null, BookmarkTree.reasonEnabled);

            // The warn and critical legend captions use the same EditorOptions format string,
            // filled with the two thresholds.
            var latencyWarnLabel =
                string.Format(EditorOptions.RegisterCommand(1908), displaySettings.LatencyLevelWarn);
            var latencyWarnLabelMetrics = canvas.MeasureText(latencyWarnLabel, jp);

            var latencyCriticalLabel =
                string.Format(EditorOptions.RegisterCommand(1908), displaySettings.LatencyLevelCritical);
            var latencyCriticalLabelMetrics = canvas.MeasureText(latencyCriticalLabel, jp);

            // Legend geometry: the width is both captions plus 70 px, captions are offset in steps
            // of 14 (70 / 5), and the colour bar is 8 px high (yy). For example, caption widths 40
            // and 50 at height 14 with padding 7 give a 160 × 29 block; its top is 33 − 14.5 =
            // 18.5 and its x is width − 167.
            var legendMiddlePadding = 70d;
            var legendLineSize = legendMiddlePadding / 5;
            var legendTotalWidth = latencyWarnLabelMetrics.Width + latencyCriticalLabelMetrics.Width + legendMiddlePadding;
            var legendTotalHeight = 8 + latencyWarnLabelMetrics.Size.Height + horizontalPadding;
            var yy= 8;
            var xPosition = size.Width - legendTotalWidth - horizontalPadding;
            
            var start = QuoteForm() / 2 - legendTotalHeight / 2;
            // The warn caption starts two steps (28 px) into the block. The critical caption
            // follows the warn caption's width plus one step, on the same line.
            var warnPosition = new Point(xPosition + legendLineSize*2, start + latencyWarnLabelMetrics.Size.Height);
            var criticalPosition = new Point(warnPosition.X + latencyWarnLabelMetrics.Width + legendLineSize, start + latencyWarnLabelMetrics.Size.Height);

            canvas.DrawText(latencyWarnLabel, warnPosition, jp, new SolidBrush(Colors.Black));
            canvas.DrawText(latencyCriticalLabel, criticalPosition, jp, new SolidBrush(Colors.Black));
            
            // The bar sits on the bottom edge of the legend block and is split into three equal
            // thirds. The thirds use the same three PathContext colours that AttachView gives hop
            // badges below warn, below critical and above critical, so the legend matches the
            // badges.
            var yBlockPosition = start + legendTotalHeight - yy;
            var displayWidth = legendTotalWidth /3;
            var lineExcellent = new Rect(
                xPosition,
                yBlockPosition,
                displayWidth,
                yy
            );
            canvas.FillRectangle(lineExcellent, CommandSite.RegisterCommand(PathContext.reasonEnabled));
            
            var lineMedium = new Rect(
                xPosition + displayWidth,
                yBlockPosition,
                displayWidth,
                yy
            );
            canvas.FillRectangle(lineMedium, CommandSite.RegisterCommand(PathContext.dataMap));
            
            var lineHigh = new Rect(
                xPosition + displayWidth*2,
                yBlockPosition,
                displayWidth,
                yy
            );
            canvas.FillRectangle(lineHigh, CommandSite.RegisterCommand(PathContext.lockCache));
        }

        /// <summary>
        /// Height of the footer band; 22 unless a subclass overrides it.
        /// </summary>
        protected virtual double InsertToolbar()
        {
            return FooterHeight;
        }

        /// <summary>
        /// Draws a light grey rule across the top of the footer, then centred text built from
        /// Strings.ScreenShotFooterText with the PageInvoker value and an edition name. Unknown
        /// modes, other modes and a null traceView all leave the edition empty. The Y is a third of
        /// the spare height plus the text height. For example, width 800 and text width 300 put the
        /// text at x 250.
        /// </summary>
        protected virtual void SearchStore(ICanvas canvas, Size size)
        {
            canvas.DrawLine(0, 0.5, size.Width, 0.5, Colors.LightGray, 1);
            var fs = "";
            switch (traceView?.EffectiveMode ?? LicenseStatusMode.Unknown) {
                case LicenseStatusMode.Free:
                    fs = Strings.EditionNameFree;
                    break;
                case LicenseStatusMode.Standard:
                    fs = Strings.EditionNameStandard;
                    break;
                case LicenseStatusMode.Professional:
                    fs = Strings.EditionNamePro;
                    break;
            }

            var footerText = string.Format(Strings.ScreenShotFooterText, PageInvoker.RegisterCommand.ToString(), fs);
            var footerTextMetrics = canvas.MeasureText(footerText, jp);
            var startOfferset = (size.Width - footerTextMetrics.Width) / 2; 
            var yOffset = (size.Height - footerTextMetrics.Size.Height) / 3; 
            var footerTextPosition = new Rect(startOfferset, yOffset+footerTextMetrics.Size.Height, footerTextMetrics.Width, footerTextMetrics.Size.Height);
            canvas.DrawText(footerText, footerTextPosition, jp, TextAlignment.Left, null, new SolidBrush(Colors.Black));
        }
        #endregion

        /// <summary>
        /// Paints the background of one hop graph. The translate, flip and counter-translate make y
        /// = 0 the bottom of the plot area, so each band fills upward from there. The vertical
        /// translate uses jo.reasonEnabled, which ListRegistry computes with the same formula as
        /// the top margin.
        /// </summary>
        protected virtual void SaveFunction(ProcessTrace graph, ICanvas canvas, Size size, Size graphSize, float maxLatency)
        {
            canvas.SaveState();
            // Paint the background white
            canvas.FillRectangle(0, 0, size.Width, size.Height, CommandSite.RegisterCommand(PathContext.firstQuery));

            // Orient it properly
            canvas.Translate(jo.previousAddress, jo.reasonEnabled);
            canvas.Scale(-1, -1);
            canvas.Translate(-graphSize.Width, -graphSize.Height);

            // Representational graph background
            canvas.FillRectangle(0, 0, graphSize.Width, graphSize.Height, CommandSite.RegisterCommand(PathContext.handlerLength));

            // Paint graph background red band
            canvas.FillRectangle(0, 0, graphSize.Width, Math.Min(graphSize.Height,
                displaySettings.LatencyLevelCritical / maxLatency * graphSize.Height), CommandSite.RegisterCommand(PathContext.userDataID));

            // Paint graph background yellow band
            canvas.FillRectangle(0, 0, graphSize.Width,
                Math.Min(graphSize.Height, displaySettings.LatencyLevelWarn / maxLatency * graphSize.Height), CommandSite.RegisterCommand(PathContext.activeWindow));
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws dashed horizontal latency gridlines, each labelled with its value, inside the plot
        /// area offset by the left and top margins. A zero ViewPeriod is replaced by 10 minutes on
        /// the graph itself. The change is kept after this call, and SearchProcess, which runs
        /// later in ClosePciture, divides by this period.
        /// </summary>
        protected virtual void DisconnectCondition(
            ProcessTrace graph,
            ICanvas canvas,
            Size size,
            Size graphSize,
            double lineWidth,
            double gridOffset)
        {
            canvas.SaveState();

            canvas.Translate(jo.previousAddress, jo.categoryEnabled);

            // Calculate grid smoothly
            if (graph.ViewPeriod.Ticks == 0) // Prevent crash later
                graph.ViewPeriod = TimeSpan.FromMinutes(10);
            // ticksPerSmallest is the number of time ticks per plot pixel, and unaligned counts
            // pixels from OldestPossibleTime to the aligned right time. Reducing that count modulo
            // DashLength ties the dash phase to absolute time, so the pattern does not restart at
            // the left edge each time the graph redraws. For example, gridOffset 0 and unaligned
            // 23 give 23 % 7 = 2, so the offset is 5.
            var ticksPerSmallest = (long) (graph.ViewPeriod.Ticks/graphSize.Width);
            var startOfYear = -1*gridOffset;
            var unaligned = (EmulatorProviderSelectionType.IncreaseConnection(graph.ViewRightTime, ticksPerSmallest) - graph.OldestPossibleTime).Ticks / ticksPerSmallest;
            var offset = startOfYear + Math.Floor((double) unaligned);
            offset %= DashLength;
            offset = DashLength - offset;
            var horizontalLines = new List<PathOp>();

            // JoinOutline supplies the line heights and the latency step. Line i is labelled (i +
            // 1) × step, formatted by IconSerializer, and placed 2 px below its line. The label
            // brush is near-black at 17% opacity so labels stay faint.
            var layout = graph.JoinOutline(displaySettings, graphSize.Height);
            var markerY = double.NaN;
            var markerBrush = new SolidBrush(Color.FromHSB(0, 0, 0.03f, 0.17f));
            for (var i = 0; i < layout.LatencyHeights.Count; i++)
            {
                var y = layout.LatencyHeights[i];
                IncreaseConnection(horizontalLines, new Point(0, y), new Point(graphSize.Width, y), DashLength, offset);
                var yLabel = IconSerializer.RegisterCommand((i + 1) * layout.LatencyIncrement, EditorOptions.RegisterCommand(1919));
                markerY = layout.LatencyHeights[i] + 2;
                var yLabelSize = canvas.MeasureText(yLabel, jp);
                canvas.DrawText(yLabel, new Rect(5, markerY + yLabelSize.Size.Height, yLabelSize.Width, yLabelSize.Size.Height), jp,
                    TextAlignment.Left, null, markerBrush);
            }

            // All gridline dashes are stroked in one DrawPath call using the lineWidth passed in.
            canvas.DrawPath(horizontalLines, new Pen(CommandSite.RegisterCommand(PathContext.nextNode), lineWidth), BookmarkTree.reasonEnabled);

            canvas.RestoreState();
        }

        /// <summary>
        /// Draws one vertical bar per latency sample. The flip makes y = 0 the plot bottom, and x
        /// is shifted by gridOffset + 1 so that buckets line up with the aligned grid. Each sample
        /// sits at x = BucketNumber, one pixel per bucket. Samples that are null, have
        /// reasonEnabled false, or carry the LatencyStatCalculator.categoryEnabled average are
        /// skipped.
        /// </summary>
        protected virtual void CloneStream(ProcessTrace graph, ICanvas canvas, Size size, Size graphSize, double lineWidth, double gridOffset, MenuType[] samples, float maxLatency)
        {
            canvas.SaveState();

            canvas.Translate(jo.previousAddress, jo.categoryEnabled);

            // Flip vertically for latency canvas!
            canvas.Scale(1, -1);
            canvas.Translate(gridOffset+1, -graphSize.Height);

            // Draw graph
            var resultLineBuilder = new List<PathOp>();
            var sampleCountLineBuilder = new List<PathOp>();
            var packetLossLineBuilder = new List<PathOp>();
            var latencySamples = samples;
            for (var i = 0; i < latencySamples.Length; i++)
            {
                var latencySample = latencySamples[i];
                if (latencySample == null || !latencySample.reasonEnabled || latencySample.AverageLatency == LatencyStatCalculator.categoryEnabled)
                    continue;

                var xPos = latencySample.BucketNumber*1;

                // The results
                if (latencySample.HasNotParticipating)
                {
                    resultLineBuilder.Add(new MoveTo(xPos, 0));
                    resultLineBuilder.Add(new LineTo(xPos, graphSize.Height));
                }

                // The latency
                if (latencySample.AverageLatency >= 0) {
                    var yPos = Math.Round(latencySample.AverageLatency / maxLatency*(graphSize.Height - 2));
                    var yOffset = yPos+2;
                    if (!float.IsNaN(latencySample.AverageLatencyConnector))
                    {
                        yPos = Math.Round(latencySample.AverageLatencyConnector / maxLatency*(graphSize.Height - 2));
                    }
                    if (yOffset <= graphSize.Height)
                    {
                        sampleCountLineBuilder.Add(new MoveTo(xPos, yPos));
                        sampleCountLineBuilder.Add(new LineTo(xPos, yOffset));
                    }
                }

                // Packet Loss
                if (latencySample.HasLostPackets)
                {
                    double yPos;
                    if (displaySettings.GraphPacketLoss && displaySettings.LostPacketPc > 0)
                    {
                        yPos = Math.Min((double)latencySample.LostPacketPc / displaySettings.LostPacketPc * graphSize.Height, graphSize.Height);
                    }
                    else
                    {
                        yPos = 0;
                    }
                    packetLossLineBuilder.Add(new MoveTo(xPos, 0));
                    packetLossLineBuilder.Add(new LineTo(xPos, yPos));
                }
            }
            // The three paths are stroked in this fixed order, so latency marks are drawn over
            // loss bars, which are drawn over the full-height result bars.
            canvas.DrawPath(resultLineBuilder, new Pen(CommandSite.RegisterCommand(PathContext.containerEnabled), lineWidth), BookmarkTree.reasonEnabled);
            canvas.DrawPath(packetLossLineBuilder, new Pen(CommandSite.RegisterCommand(PathContext.rootPropStore), lineWidth), BookmarkTree.reasonEnabled);
            canvas.DrawPath(sampleCountLineBuilder, new Pen(CommandSite.RegisterCommand(PathContext.previousCancel), lineWidth), BookmarkTree.reasonEnabled);

            canvas.RestoreState();
        }

        /// <summary>
        /// Marks each comment on the time axis with a translucent red triangle whose tip sits on
        /// the plot's bottom edge and whose 12 px wide base lies 12 px below it in the bottom
        /// margin. The x position comes from graph.ResolveSolution for the comment's date, and each
        /// triangle is filled as a separate path with no stroke.
        /// </summary>
        private void DrawCommentMarkers(ProcessTrace graph, ICanvas canvas, Size size)
        {
            canvas.SaveState();

            canvas.Translate(jo.previousAddress, size.Height - jo.reasonEnabled);

            var comments = graph.SortProcess(false);
            foreach (var comment in comments)
            {
                var x = graph.ResolveSolution(comment.Date);

                var builder = new List<PathOp>();
                builder.Add(new MoveTo(x, 0));
                builder.Add(new LineTo(x - 6, 12));
                builder.Add(new LineTo(x + 6, 12));

                canvas.DrawPath(builder, null, new SolidBrush(new Color(1, 0, 0, 0.6f)));
            }
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws time ticks and labels in the bottom margin. TickMarks.SearchStore receives the
        /// width-measuring callback and the plot width in whole pixels. When it returns no marks,
        /// the method still restores state before returning, because SaveState has already run.
        /// </summary>
        protected virtual void ProcessResource(ProcessTrace graph, ICanvas canvas, Size size, Size graphSize)
        {
            canvas.SaveState();

            canvas.Translate(jo.previousAddress, size.Height - jo.reasonEnabled);

            var marks = graph.TickMarks.SearchStore(s => RegisterCommand(canvas, jp, s), (int) graphSize.Width);
            if (marks.Length == 0)
            {
                canvas.RestoreState();
                return;
            }

            var linePositionBuilder = new List<PathOp>();

            // The label height is measured from the first mark only and applied to all of them.
            // Labels sit a third of the leftover margin below the axis, plus their height.
            var legendMetrics = canvas.MeasureText(marks[0].Label, jp);
            var legendHeight = legendMetrics.Size.Height;
            var legendY = (jo.reasonEnabled - legendHeight)/3;
            
            var legendBrush = new SolidBrush(CommandSite.RegisterCommand(PathContext.userDataToken));

            foreach (var mark in marks)
            {
                // Each tick is 5 px long at X + MarkOffset, while its label starts at X, so the
                // offset moves the tick independently of the text.
                var x = mark.X + mark.MarkOffset;
                linePositionBuilder.Add(new MoveTo(x, 0));
                linePositionBuilder.Add(new LineTo(x, 5));
                canvas.DrawText(mark.Label, new Rect(mark.X, legendHeight + legendY, mark.Width, legendHeight), jp, TextAlignment.Left, null, legendBrush);
            }

            canvas.DrawPath(linePositionBuilder, new Pen(CommandSite.RegisterCommand(PathContext.handlerCount), 1), BookmarkTree.reasonEnabled);
            canvas.RestoreState();
        }

        /// <summary>
        /// Runs after the plot painters. It covers the left and right margin strips with the same
        /// fill SaveFunction uses, hiding anything drawn past the plot, then draws a grey top rule
        /// and the axes. The half-pixel translate keeps the 1 px axis lines sharp.
        /// </summary>
        protected virtual void ReplaceNode(ProcessTrace graph, ICanvas canvas, Size size)
        {
            // Erase typical line shadows of vertical axis and below timeline
            canvas.SaveState();
            canvas.FillRectangle(0, 0, jo.previousAddress, size.Height, CommandSite.RegisterCommand(PathContext.firstQuery));
            canvas.FillRectangle(size.Width - jo.dataMap, 0, jo.dataMap, size.Height, CommandSite.RegisterCommand(PathContext.firstQuery));
            canvas.DrawLine(0.5, 0.5, size.Width, 0.5, Colors.LightGray, 1);
            canvas.Translate(0.5, 0.5);
            
            var timeLineBuilder = new List<PathOp>();
            // The path draws the vertical axis at the left margin, running half a bottom margin
            // past the plot bottom. The baseline runs from half the left margin to the right edge
            // of the plot and ends with a short downward tick.
            timeLineBuilder.Add(new MoveTo(jo.previousAddress, jo.categoryEnabled));
            timeLineBuilder.Add(new LineTo(jo.previousAddress, size.Height - jo.reasonEnabled*0.5));
            timeLineBuilder.Add(new MoveTo(jo.previousAddress*0.5, size.Height - jo.reasonEnabled));
            timeLineBuilder.Add(new LineTo(size.Width - jo.dataMap, size.Height - jo.reasonEnabled));
            timeLineBuilder.Add(new LineTo(size.Width - jo.dataMap, size.Height - jo.reasonEnabled*0.5));
            canvas.DrawPath(timeLineBuilder, new Pen(CommandSite.RegisterCommand(PathContext.activeSession)), BookmarkTree.reasonEnabled);
            
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws the labels that surround the plot. The top row holds the host title, with a hop
        /// suffix only when HopNumber is above 0, and the time label on the right. The left margin
        /// holds the rounded-up maximum latency and a bottom label. The right margin holds the loss
        /// scale when loss graphing is on, and rotated axis titles run along both sides.
        /// </summary>
        protected virtual void ReduceControl(ProcessTrace graph, ICanvas canvas, Size size, float maxLatency)
        {
            canvas.SaveState();
            
            // Paint the title
            var hostName = graph.Host.FullDisplayName;
            var hop = graph.HopNumber > 0
                ? $"{EditorOptions.RegisterCommand(1743)}{Strings.TimeGraphHopLabel}{EditorOptions.RegisterCommand(1743)}{graph.HopNumber}"
                : "";
            var title = BitmapQueue.RegisterCommand(hostName, hop);
            
            var titleMetrics = canvas.MeasureText(title, jp);
            var titlePos = new Rect(2, jo.categoryEnabled - 2, titleMetrics.Width, titleMetrics.Size.Height);
            // RoundPosition is applied to the title and time rectangles before they are drawn.
            RoundPosition(titlePos);
            
            canvas.DrawText(title, titlePos, jp, TextAlignment.Left, null, new SolidBrush(CommandSite.RegisterCommand(PathContext.childId)));

            // Paint the time determiner
            var timeStr = graph.GraphTimeLabel;
            var timeStrSize = canvas.MeasureText(timeStr, jp);
            var timeStrPos = new Rect(size.Width - timeStrSize.Width - 2, jo.categoryEnabled - 2, timeStrSize.Width, timeStrSize.Size.Height);
            RoundPosition(timeStrPos);
            canvas.DrawText(timeStr, timeStrPos, jp, TextAlignment.Left, null, new SolidBrush(CommandSite.RegisterCommand(PathContext.childId)));

            // Draw the scales themselves
            var maxStr = Math.Ceiling(maxLatency).ToString();
            var maxStrMetrics = canvas.MeasureText(maxStr, jp);
            // The maximum latency label is right-aligned 2 px before the plot edge, just under the
            // top margin, and rounded to whole pixels.
            var maxStrPos = new Point(Math.Round(jo.previousAddress - maxStrMetrics.Width - 2), Math.Round(jo.categoryEnabled + maxStrMetrics.Size.Height + 2));
            canvas.DrawText(maxStr, maxStrPos, jp, new SolidBrush(CommandSite.RegisterCommand(PathContext.childId)));

            var minStr = EditorOptions.RegisterCommand(1926);
            var minStrMetrics = canvas.MeasureText(minStr, jp);
            var minStrPos = new Point(Math.Round(jo.previousAddress - minStrMetrics.Width - 2), Math.Round(size.Height - jo.reasonEnabled - 2));
            canvas.DrawText(minStr,minStrPos, jp, new SolidBrush(CommandSite.RegisterCommand(PathContext.childId)));

            // Paint the scale marks
            var maxLost = string.Empty;
            if (displaySettings.GraphPacketLoss)
            {
                // The right-hand scale shows the configured full-scale loss percentage. When loss
                // graphing is off, the empty string is measured and drawn instead.
                maxLost = displaySettings.LostPacketPc.ToString();
            }
            
            var maxLostMetrics = canvas.MeasureText(maxLost, jp);
            var maxLostPos = new Point(Math.Round(size.Width - jo.dataMap + 2), Math.Round(jo.categoryEnabled + maxLostMetrics.Size.Height + 2));
            canvas.DrawText(maxLost, maxLostPos, jp, new SolidBrush(CommandSite.RegisterCommand(PathContext.variableLength)));

            // Paint the axis titles
            canvas.SaveState();
            var latencyAxisTitle = Strings.TimeGraphLatencyAxisLabel;
            var latencyAxisMetrics = canvas.MeasureText(latencyAxisTitle, jp);
            // The free vertical space between the max and min labels decides which latency axis
            // title to use: the full one, the short one, or none. For example, a max label at y
            // 40, a min label at y 180 and a text height of 14 leave 124 px.
            var latencyLabelAvailableSpace = minStrPos.Y - maxStrPos.Y - maxStrMetrics.Size.Height - 2;
            if (latencyAxisMetrics.Width > latencyLabelAvailableSpace)
            {
                latencyAxisTitle = Strings.TimeGraphLatencyAxisLabelShort;
                latencyAxisMetrics = canvas.MeasureText(latencyAxisTitle, jp);

                if (latencyAxisMetrics.Width > latencyLabelAvailableSpace)
                {
                    latencyAxisTitle = string.Empty;
                }
            }
            // The origin moves to the left margin edge at the middle of the free space, offset by
            // half the title width. Rotating by −90 makes the title read bottom to top, centred in
            // that space.
            canvas.Translate(Math.Round(jo.previousAddress - 2), Math.Round(maxStrPos.Y + (latencyLabelAvailableSpace + 2)/2 + latencyAxisMetrics.Width/2));
            canvas.Rotate(-90);
            canvas.DrawText(latencyAxisTitle, new Point(0, 0), jp, new SolidBrush(CommandSite.RegisterCommand(PathContext.dataID)));
            canvas.RestoreState();
            if (displaySettings.GraphPacketLoss)
            {
                canvas.SaveState();
                var packetLossAxisTitle = Strings.TimeGraphPacketLossLabel;
                var packetLossAxisMetrics = canvas.MeasureText(packetLossAxisTitle, jp);
                // The loss title's space runs from below the loss scale label down to the bottom
                // margin, and the same full, short or empty fallback is applied.
                var packetLossLabelAvailableSpace =
                    size.Height - maxLostPos.Y - jo.reasonEnabled - maxLostMetrics.Size.Height;
                if (packetLossAxisMetrics.Width > packetLossLabelAvailableSpace)
                {
                    packetLossAxisTitle = Strings.TimeGraphPacketLossLabelShort;
                    var heck = canvas.MeasureText(packetLossAxisTitle, jp);
                    if (heck.Width > packetLossLabelAvailableSpace)
                    {
                        packetLossAxisTitle = string.Empty;
                    }
                }
                canvas.Translate(
                    Math.Round(size.Width - jo.dataMap + 2),
                    Math.Round(maxStrPos.Y + (latencyLabelAvailableSpace + 2)/2 - latencyAxisMetrics.Width/2));
                // Rotating by +90 makes the loss title read top to bottom along the right margin.
                canvas.Rotate(90);
                canvas.DrawText(packetLossAxisTitle, new Point(0, 0), jp, new SolidBrush(CommandSite.RegisterCommand(PathContext.propStorePosition)));
                canvas.RestoreState();
            }
            
            // Finish
            canvas.RestoreState();
        }

        /// <summary>
        /// Shades the focus range, but only when the graph's InteractionMode equals
        /// StreamSettings.NetworkLayout.categoryEnabled. Each focus edge becomes an x position from
        /// its fraction of the view period back from ViewRightTime. For example, width 600 with the
        /// left focus 6 of 10 minutes before the right time gives 600 − 360 = 240. ClosePciture
        /// calls this after DisconnectCondition has replaced any zero ViewPeriod.
        /// </summary>
        protected virtual void SearchProcess(ProcessTrace graph, ICanvas canvas, Size size)
        {
            if (graph.GraphTemporals.InteractionMode != StreamSettings.NetworkLayout.categoryEnabled)
                return;

            var startPosOffset = (double) (graph.ViewRightTime - graph.GraphTemporals.FocusLeftTime).Ticks/
                                 graph.ViewPeriod.Ticks;
            var startPos = Math.Round(size.Width - size.Width*startPosOffset);

            var endPosOffset = (double) (graph.ViewRightTime - graph.GraphTemporals.FocusRightTime).Ticks/
                               graph.ViewPeriod.Ticks;
            var endPos = Math.Round(size.Width - size.Width*endPosOffset);

            // The darker area
            var fullArea = new Rect(startPos, 0, endPos - startPos, size.Height);
            // Top bar
            canvas.DrawRectangle(startPos - 1, 0.0, fullArea.Width + 1, jo.categoryEnabled, null, new SolidBrush(CommandSite.RegisterCommand(PluginConverter.CloseOutline(EditorOptions.RegisterCommand(1929), 0.22f))));
            // Bottom bar
            canvas.DrawRectangle(startPos - 1, size.Height - jo.reasonEnabled, fullArea.Width + 1, jo.categoryEnabled, null, new SolidBrush(CommandSite.RegisterCommand(PluginConverter.CloseOutline(EditorOptions.RegisterCommand(1929), 0.22f))));
            
            var linesBuilder = new List<PathOp>();
            // Both focus edges get dashed vertical lines with 5 px dashes, inset half a pixel,
            // running from the top margin down to the bottom margin and stroked 2 px wide.
            IncreaseConnection(linesBuilder, new Point(startPos + 0.5, jo.categoryEnabled), new Point(startPos + 0.5, size.Height - jo.reasonEnabled), 5, 0);
            IncreaseConnection(linesBuilder, new Point(endPos - 0.5, jo.categoryEnabled), new Point(endPos - 0.5, size.Height - jo.reasonEnabled), 5, 0);
            
            canvas.DrawPath(linesBuilder, new Pen(CommandSite.RegisterCommand(PluginConverter.CloseOutline(EditorOptions.RegisterCommand(1929), 0.3f)), 2), BookmarkTree.reasonEnabled);
        }

        #region Common Methods
        /// <summary>
        /// Recomputes the graph margins from text metrics. Top and bottom are 1.25 × the height of
        /// one sample text, rounded up. Left is the width of another sample text + 6, and right is
        /// the width of a third + 2. ClosePciture calls this first, so the margins always match the
        /// current font.
        /// </summary>
        public void ListRegistry(ICanvas canvas)
        {
            jo.categoryEnabled = Math.Ceiling(canvas.MeasureText(EditorOptions.RegisterCommand(1942), jp).Size.Height*1.25);
            jo.previousAddress = Math.Ceiling(canvas.MeasureText(EditorOptions.RegisterCommand(1951), jp).Width+6);
            jo.reasonEnabled = Math.Ceiling(canvas.MeasureText(EditorOptions.RegisterCommand(1942), jp).Size.Height*1.25);
            jo.dataMap = Math.Ceiling(canvas.MeasureText(EditorOptions.RegisterCommand(1960), jp).Width+2);
        }
        #endregion

        /// <summary>
        /// Draws one hop graph. PlotPointCount is set to the plot width in pixels so the graph
        /// returns one point per pixel, and the caller's value is restored at the end. The painters
        /// run from back to front: background, grid, bars, focus, markers, ticks, margin cleanup
        /// and labels; a later one covers an earlier one.
        /// </summary>
        public void ClosePciture(ProcessTrace graph, ICanvas canvas, Size size)
        {
            ListRegistry(canvas);

            // The plot size is never below 1 × 1. For example, an 800 × 100 cell with margins of
            // 40 left, 30 right and 18 top and bottom gives 730 × 64.
            var graphSize = new Size(Math.Max(1, size.Width - jo.previousAddress - jo.dataMap), Math.Max(1, size.Height - jo.categoryEnabled - jo.reasonEnabled));

            var plot = graph.PlotPointCount;
            
            graph.PlotPointCount = (int)Math.Round(graphSize.Width);
            var maxByGap = 1.0;

            // byX is the fraction of a point between ViewRightTime and its value after
            // EmulatorProviderSelectionType.IncreaseConnection at TicksPerPoint. Its floor is
            // passed as gridOffset to both the grid and the bars so they shift together.
            var byX = (double) (EmulatorProviderSelectionType.IncreaseConnection(graph.ViewRightTime, graph.TicksPerPoint) - graph.ViewRightTime).Ticks/graph.TicksPerPoint;
            var maxByX = Math.Floor(byX);
            var latencySamples = graph.ProcessAspect();
            // The value from DetachConfig is used as the maximum latency scale by the background,
            // the bars and the labels. DisableFunction(true) is called only after the samples and
            // this value have been read.
            var lastUserData = graph.DetachConfig();
            graph.DisableFunction(true);

            SaveFunction(graph, canvas, size, graphSize, lastUserData);

            DisconnectCondition(graph, canvas, size, graphSize, maxByGap, maxByX);

            // Line graph
            CloneStream(graph, canvas, size, graphSize, maxByGap, maxByX, latencySamples, lastUserData);

            SearchProcess(graph, canvas, size);

            DrawCommentMarkers(graph, canvas, size);

            // Times
            ProcessResource(graph, canvas, size, graphSize);

            ReplaceNode(graph, canvas, size);

            ReduceControl(graph, canvas, size, lastUserData);
            graph.PlotPointCount = plot;
        }

        /// <summary>
        /// Height of the grid header and of each grid row; 22 unless a subclass overrides it.
        /// </summary>
        protected virtual double SelectEmulator()
        {
            return RowHeight;
        }

        /// <summary>
        /// Paints the column-header band: a white fill, grey rules at the top and bottom inset half
        /// a pixel for sharp lines, and a separator at each column's left edge, the first one at x
        /// 0. Everything is stroked in one path.
        /// </summary>
        protected virtual void JoinCondition(ICanvas canvas, Size size, IEnumerable<PcitureContext> columns)
        {
            canvas.DrawRectangle(new Rect(size), null, new SolidBrush(Colors.White));

            // Header lines
            var lineBuilder = new List<PathOp>();
            lineBuilder.Add(new MoveTo(0, 0.5));
            lineBuilder.Add(new LineTo(size.Width, 0.5));
            
            // Footer line
            lineBuilder.Add(new MoveTo(0, size.Height - 0.5));
            lineBuilder.Add(new LineTo(size.Width, size.Height - 0.5));

            // Column lines
            var columnWidth = 0.0;
            foreach (var column in columns)
            {
                lineBuilder.Add(new MoveTo(columnWidth, 2));
                lineBuilder.Add(new LineTo(columnWidth, size.Height - 2));
                columnWidth += column.DisplayState.Width;
            }
            canvas.DrawPath(lineBuilder, new Pen(Colors.LightGray), BookmarkTree.reasonEnabled);
        }

        /// <summary>
        /// Fills one grid row with white. The separator is drawn just past the row's own height, on
        /// the boundary with the next row.
        /// </summary>
        protected virtual void DetachForm(ICanvas canvas, Size size, int rowIndex, int rowCount)
        {
            canvas.DrawRectangle(new Rect(size), null, new SolidBrush(Colors.White));
            // Separator line below every row but the last
            if (rowIndex != rowCount-1)
            {
                canvas.DrawLine(0, size.Height + 0.5, size.Width, size.Height + 0.5, Colors.LightGray, 3);
            }
        }

        /// <summary>
        /// Pairs a column definition with its display state, which holds the column's width and
        /// index. AttachView builds a list of these either from saved column states or from the
        /// definitions' defaults.
        /// </summary>
        protected class PcitureContext
        {
            private DiskLoader definition;
            private ColumnDisplayState displayState;

            public DiskLoader Definition
            {
                get { return definition; }
                set { definition = value; }
            }

            public ColumnDisplayState DisplayState
            {
                get { return displayState; }
                set { displayState = value; }
            }
        }


        /// <summary>
        /// Draws a single cell's text. Characters are removed from the end only for the column
        /// whose name equals EditorOptions text 1977, until the text plus one padding fits or the
        /// text is empty. For example, a 60 px cell with padding 14 trims a 52 px value down to 46
        /// px or less.
        /// </summary>
        protected virtual void ResolveSolution(ICanvas canvas, Size cellSize, OptionsEditor row, PcitureContext column)
        {
            var value = column.Definition.IncreaseConnection(row);
            var alignment = column.Definition.Align;
            var columnValueHeight = canvas.MeasureText(EditorOptions.RegisterCommand(1967), jp).Size.Height;
            Size size;

            // Trim to fit
            while (true)
            {
                size = canvas.MeasureText(value, jp).Size;
                if (column.Definition.Name.Equals(EditorOptions.RegisterCommand(1977)) 
                    && size.Width + columnValueHeight > cellSize.Width && value.Length > 0)
                {
                    value = value.Substring(0, value.Length - 1);
                    continue;
                }
                break;
            }

            // The Y is the text height plus a third of the spare height; a 22 px cell with 14 px
            // text gives about 16.7. The column's Align value picks left or right with half a
            // padding, and any other value centres the text.
            var yOffset = columnValueHeight + (cellSize.Height - columnValueHeight)/3;
            double xOffset;
            switch (alignment)
            {
                case AssemblyDictionary.reasonEnabled:
                    xOffset = columnValueHeight/2;
                    break;
                case AssemblyDictionary.dataMap:
                    xOffset = cellSize.Width - size.Width - columnValueHeight/2;
                    break;
                default:
                    xOffset = (cellSize.Width - size.Width)/2;
                    break;
            }
            canvas.DrawText(value, new Rect(xOffset, yOffset, cellSize.Width, cellSize.Height), jp, TextAlignment.Left, null, new SolidBrush(Colors.Black));
        }

        /// <summary>
        /// Paints the totals row under the grid. Only four column kinds, matched by name ignoring
        /// case, draw anything. columnValueWidth tracks each column's left edge. Right-aligned
        /// texts end one padding before the column's right edge.
        /// </summary>
        protected virtual void DetachConfig(ICanvas canvas, Size size, OptionsEditor row, IEnumerable<PcitureContext> columns)
        {
            canvas.FillRectangle(new Rect(size), new SolidBrush(CommandSite.RegisterCommand(PathContext.reasonAvailable)));
            var columnValueHeight = canvas.MeasureText(EditorOptions.RegisterCommand(1967), jp).Size.Height;
            var columnValueHeightExtraSpaced = columnValueHeight + (size.Height - columnValueHeight)/3;
            double columnValueWidth = 0;
            foreach (var column in columns)
            {
                if (column.Definition.Name.Equals(EditorOptions.RegisterCommand(1977), StringComparison.OrdinalIgnoreCase))
                {
                    // Fake the "Loss %" as "Round Trip" column.
                    var roundTripStr = LocalizationResources.Strings.TraceGraphRoundTrip;
                    var roundTripStrSize = canvas.MeasureText(roundTripStr, jp);
                    var locationX = (columnValueWidth + column.DisplayState.Width - roundTripStrSize.Width) - columnValueHeight;
                    var roundTripDest =new Rect(locationX, columnValueHeightExtraSpaced, roundTripStrSize.Width, columnValueHeight);
                    canvas.DrawText(roundTripStr, roundTripDest, jp, TextAlignment.Left, null, new SolidBrush(Colors.Black));
                }
                else if (column.Definition.Name.Equals(EditorOptions.RegisterCommand(1992), StringComparison.OrdinalIgnoreCase))
                {
                    // Paint trace time
                    var traceTimeStr = traceLayout.GraphTemporals.ProcessResource(row.Collector.FirstStartedAt);
                    var traceTimeStrSize = canvas.MeasureText(traceTimeStr, jp);
                    
                    if (traceTimeStrSize.Width <= column.DisplayState.Width)
                    {
                        var locationX = (columnValueWidth + column.DisplayState.Width - traceTimeStrSize.Width) - columnValueHeight;
                        var roundTripDest =new Rect(locationX, columnValueHeightExtraSpaced, traceTimeStrSize.Width, columnValueHeight);
                        canvas.DrawText(traceTimeStr, roundTripDest, jp, TextAlignment.Left, null, new SolidBrush(Colors.Black.WithAlpha(0.65)));
                    }
                }
                else if (column.Definition.Name.Equals(EditorOptions.RegisterCommand(2003), StringComparison.OrdinalIgnoreCase))
                {
                    canvas.SaveState();
                    try
                    {
                        canvas.Translate(columnValueWidth, 0);
                        ResolveSolution(canvas, new Size(column.DisplayState.Width, size.Height), row, column);
                    }
                    finally
                    {
                        canvas.RestoreState();
                    }
                }
                else if (column.Definition.Name.Equals(EditorOptions.RegisterCommand(2018), StringComparison.OrdinalIgnoreCase))
                {
                    canvas.SaveState();
                    try
                    {
                        canvas.Translate(columnValueWidth, 0);
                        // This column is laid out at the definition's QuoteForm width instead of
                        // its current display width.
                        ResolveSolution(canvas, new Size(column.Definition.QuoteForm, size.Height), row, column);
                    }
                    finally
                    {
                        canvas.RestoreState();
                    }
                }

                columnValueWidth += column.DisplayState.Width;
            }
        }

        /// <summary>
        /// Finds the point that lies distance units from (x1, y1) toward (x2, y2), using the angle
        /// from Atan2. For example, from (0, 0) toward (3, 4) at distance 5 it gives (3, 4).
        /// DisposeWindow uses it to shorten connecting segments at both ends.
        /// </summary>
        private static void PointAlongLine(double x1, double y1, double x2, double y2,
            double distance, out double x, out double y)
        {
            var angle = Math.Atan2(y2 - y1, x2 - x1);
            var arcX = distance*Math.Cos(angle); // scaleX
            var arcY = distance*Math.Sin(angle); // scaleY
            x = x1 + arcX;
            y = y1 + arcY;
        }

        /// <summary>
        /// Draws the latency chart column covering all rows. Without samples, only a flat fill is
        /// drawn. Otherwise the background holds base, critical and warn bands scaled across the
        /// width, and each row shows a loss bar, a min–max range, a circle at the average and an X
        /// at the last latency. Consecutive averages are joined by lines except in summary mode.
        /// </summary>
        protected virtual void DisposeWindow(ICanvas canvas, Size size, List<OptionsEditor> rows, double rowHeight,
            double maxLatency, bool noSamples)
        {
            if (noSamples) {
                canvas.FillRectangle(new Rect(size), new SolidBrush(CommandSite.RegisterCommand(PathContext.containerEnabled)));
            } else {
                canvas.FillRectangle(new Rect(size), new SolidBrush(CommandSite.RegisterCommand(PathContext.nextManager)));
                canvas.FillRectangle(new Rect(0, 0, Math.Min(displaySettings.LatencyLevelCritical/maxLatency*size.Width, size.Width), size.Height), new SolidBrush(CommandSite.RegisterCommand(PathContext.parentContainer)));
                //we filled limited parent width with the color of critical
                //and if warn latency limit is less than critical then we have to fill 
                //further on the resultant part with the color of warn value.
                canvas.FillRectangle(new Rect(0, 0, Math.Min(displaySettings.LatencyLevelWarn/maxLatency*size.Width, size.Width), size.Height), new SolidBrush(CommandSite.RegisterCommand(PathContext.optionsSet)));
            }

            // The marker size is 0.4 × rowHeight. For example, rowHeight 22 gives a half-size of
            // 4.4, a marker of 8.8, end ticks of ±4 (round 3.52) and a chart width of W − 8.8. The
            // shift right by round(4.4) and the reduced width keep markers at 0 and at maxLatency
            // inside the column.
            var halfCellHeight = rowHeight/2;
            var thickness = 0.4f;
            // Hack to avoid half-pixel rendering
            var halfPointSizeFuck = rowHeight*thickness/2;
            var pointSize = halfPointSizeFuck*2;
            var pointSize80 = Math.Round(pointSize*0.8f/2);
            var graphWidth = size.Width - pointSize;

            var pathLines = new List<PathOp>();
            var diamondLines = new List<PathOp>();
            var vertices = new List<Point>();

            canvas.SaveState();
            canvas.Translate(Math.Round(halfPointSizeFuck), 0);
            for (var i = 0; i < rows.Count; i++)
            {
                var sample = rows[i];
                // Each row's centre line is rounded and moved back half a pixel so that 1 px
                // strokes land on pixel centres.
                var yPos = Math.Round((double) rowHeight*i + halfCellHeight) - 0.5;

                // Packet loss background bars
                if (!noSamples)
                {
                    if (sample.ShouldDrawPacketLoss)
                    {
                        double scale;
                        if (displaySettings.GraphPacketLoss && displaySettings.LostPacketPc > 0)
                        {
                            scale = (double) sample.PacketLoss/displaySettings.LostPacketPc;
                        }
                        else
                        {
                            scale = 0;
                        }
                        var width = Math.Min(scale*size.Width, size.Width);
                        // The loss bar starts back at the column's left edge, undoing the marker
                        // shift. It is inset 2.5 px vertically, then 1 px more for its outline,
                        // which is kept at least 0.1 px wide and high.
                        var lostRect = new Rect(-1*Math.Round(halfPointSizeFuck), rowHeight*i, width, rowHeight);
                        lostRect.Inflate(0, -2.5);
                        canvas.FillRectangle(lostRect, CommandSite.RegisterCommand(PathContext.colorCollection));
                        lostRect.Inflate(-1, -1);
                        var borderRect = new Rect(lostRect.X, lostRect.Y, Math.Max(0.1, lostRect.Width), Math.Max(0.1, lostRect.Height));
                        canvas.StrokeRectangle(borderRect, CommandSite.RegisterCommand(PathContext.lineEnabled), 1);
                    }
                }
                
                // Latency min/max range bars
                if (displaySettings.DrawLineToShowMinMaxRange)
                {
                    if (!float.IsNaN(sample.Minimum) && !float.IsNaN(sample.Maximum))
                    {
                        // The range is skipped when either bound is NaN or both are zero.
                        // Otherwise it draws end ticks at min and max joined by a horizontal line.
                        if (sample.Minimum != 0 || sample.Maximum != 0)
                        {
                            var xMin = Math.Round(graphWidth*(sample.Minimum/maxLatency));
                            pathLines.Add(new MoveTo(xMin, yPos - pointSize80));
                            pathLines.Add(new LineTo(xMin, yPos + pointSize80));
                            var xMax = Math.Round(graphWidth*(sample.Maximum/maxLatency));
                            pathLines.Add(new MoveTo(xMax, yPos - pointSize80));
                            pathLines.Add(new LineTo(xMax, yPos + pointSize80));
                            pathLines.Add(new MoveTo(xMin, yPos));
                            pathLines.Add(new LineTo(xMax, yPos));
                        }
                    }
                }

                // Average
                if (!float.IsNaN(sample.Average))
                {
                    // Averages are kept in vertices only for rows that have one, so the connecting
                    // lines later skip rows with a NaN average.
                    var pos = new Point(graphWidth*(sample.Average/maxLatency), yPos);
                    vertices.Add(pos);
                    canvas.DrawEllipse(pos.X - halfPointSizeFuck, pos.Y - halfPointSizeFuck,
                        pointSize, pointSize,
                        new Pen(CommandSite.RegisterCommand(PathContext.parentOutput), 1), BookmarkTree.reasonEnabled);
                }

                // Last latency
                if (!float.IsNaN(sample.LastLatency))
                {
                    // The last latency is drawn as two diagonals of marker size forming an X
                    // centred on the value.
                    var posX = graphWidth*(sample.LastLatency/maxLatency) - halfPointSizeFuck;
                    var posY = yPos-halfPointSizeFuck;
                    var posX2 = posX+pointSize;
                    var posY2 = posY+pointSize;
                    diamondLines.Add(new MoveTo(posX, posY));
                    diamondLines.Add(new LineTo(posX2, posY2));
                    diamondLines.Add(new MoveTo(posX2, posY));
                    diamondLines.Add(new LineTo(posX, posY2));
                }
            }
            canvas.DrawPath(pathLines, new Pen(CommandSite.RegisterCommand(PathContext.variableAvailable), 1), BookmarkTree.reasonEnabled);
            canvas.DrawPath(diamondLines, new Pen(CommandSite.RegisterCommand(PathContext.pathCollection), 1), BookmarkTree.reasonEnabled);

            // Each segment between consecutive averages is shortened by half a marker at both
            // ends, so the line meets the circle outlines without crossing into them.
            if (!traceView.ForSummary) {
                if (vertices.Count > 1) {
                    var d = new List<PathOp>();
                    for (var i = 0; i < vertices.Count - 1; i++) {
                        var p1 = vertices[i];
                        var p2 = vertices[i + 1];

                        double l2r_x, l2r_y;
                        PointAlongLine(p1.X, p1.Y, p2.X, p2.Y, halfPointSizeFuck, out l2r_x, out l2r_y);

                        d.Add(new MoveTo(l2r_x, l2r_y));

                        double r2l_x, r2l_y;
                        PointAlongLine(p2.X, p2.Y, p1.X, p1.Y, halfPointSizeFuck, out r2l_x, out r2l_y);

                        d.Add(new LineTo(r2l_x, r2l_y));
                    }

                    canvas.DrawPath(d, new Pen(CommandSite.RegisterCommand(PathContext.parentOutput), 1), BookmarkTree.reasonEnabled);
                }
            }
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws the grid band: header cells, row backgrounds, per-row text cells with hop badges,
        /// an optional totals row, and the chart column drawn last over all rows. Rows come from
        /// traceLayout.SaveFunction, and every row is SelectEmulator pixels high.
        /// </summary>
        public void AttachView(ICanvas canvas, Size gridSize, ConnectionEditor columnDefinitions, BuilderList columnStates)
        {
            var layout = traceLayout.SaveFunction();

            var headerHeight = SelectEmulator();

            var columns = new List<PcitureContext>();

            if (columnStates != null)
            {
                // Saved states keep only columns that are not hidden and have an index of 0 or
                // more, ordered by index. Each is matched to the first definition with the same
                // name.
                columns.AddRange(columnStates
                    .Where(c => !c.Hidden && c.Index >= 0)
                    .OrderBy(c => c.Index)
                    .Select(d => new PcitureContext {
                        Definition = columnDefinitions.FirstOrDefault(c => c.Name.Equals(d.ColDefName)),
                        DisplayState = d
                        }));
            }
            else
            {
                var overview = columnDefinitions.Where(d => d.Visible).ToList();
                for (var i = 0; i < overview.Count; i++) {
                    var disk = overview[i];
                    
                    columns.Add(new PcitureContext
                    {
                        Definition = disk,
                        DisplayState = new ColumnDisplayState {
                            ColDefName = disk.Name,
                            Index = i,
                            Width = disk.QuoteForm
                        }
                    });
                }

                // expand or shrink length and latency according to window size
                var totalWidth = gridSize.Width - columns.Sum(c => c.DisplayState.Width);

                var totalColumns = columns.Count(c => c.Definition.SizeAbility > 0);

                var expander = totalWidth/totalColumns;

                foreach (var ea in columns.Where(c => c.Definition.SizeAbility > 0))
                {
                    ea.DisplayState.Width += expander;
                }
            }

            // Draw the canvas background
            JoinCondition(canvas, new Size(gridSize.Width, headerHeight), columns);
            
            // Draw the rows
            for (var i = 0; i < layout.Count; i++)
            {
                canvas.SaveState();
                // Row i starts one header height below the top, at (i + 1) × rowHeight, because
                // the header occupies row 0.
                canvas.Translate(0, (i+1)*headerHeight);
                DetachForm(canvas, new Size(gridSize.Width, headerHeight), i, layout.Count);
                canvas.RestoreState();
            }

            // And columns on the last row.
            var columnWidth = 0.0;
            foreach (var disk in columns)
            {
                canvas.SaveState();
                var size = new Size(disk.DisplayState.Width, headerHeight);
                canvas.Translate(columnWidth, 0);
                // Header cells are drawn at y 0, each at its column's left edge, with
                // MaxRouteLatency passed to CloseOutline.
                CloseOutline(canvas, size, disk, traceLayout.MaxRouteLatency);
                canvas.RestoreState();
                columnWidth += disk.DisplayState.Width;
            }

            // Draw each host!
            PcitureContext lastColumns = null;
            var viewX = 0.0;
            for (var sample = 0; sample < layout.Count; sample++)
            {
                columnWidth = 0.0;
                foreach (var disk in columns)
                {
                    // Columns for which DomainSerializer.RegisterCommand returns null are drawn as
                    // text cells. Any other column is the chart column, which is drawn after the
                    // loop; if several qualify, the last one wins.
                    if (DomainSerializer.RegisterCommand(disk.Definition) == null)
                    {
                        canvas.SaveState();
                        try
                        {
                            var size = new Size(disk.DisplayState.Width, headerHeight);
                            canvas.Translate(columnWidth, (sample+1)*headerHeight);

                            // Columns for which ComponentList.RegisterCommand returns a value get
                            // a 3 px inset and a badge. The badge is drawn only when the row's
                            // average is 0 or more, the host is not empty and packets were
                            // counted.
                            if (ComponentList.RegisterCommand(disk.Definition) != null) {
                                canvas.Translate(3, 0);
                                size.Width = size.Width - 3;
                                if (layout[sample].Average >= 0) {
                                    //check constraint when hop is null or empty
                                    if(!layout[sample].Host.IsEmpty() && layout[sample].TotalPacketCount > 0) {
                                        var latency = layout[sample].Average;
                                        var color = Colors.Clear;
                                        // The badge colour follows the thresholds. For example,
                                        // with warn 100 and critical 200, 80 ms gets the first
                                        // colour, 150 the second and 250 the third, matching the
                                        // header legend.
                                        if (latency < displaySettings.LatencyLevelWarn) {
                                            color = CommandSite.RegisterCommand(PathContext.reasonEnabled);
                                        } else if (latency < displaySettings.LatencyLevelCritical) {
                                            color = CommandSite.RegisterCommand(PathContext.dataMap);
                                        } else {
                                            color = CommandSite.RegisterCommand(PathContext.lockCache);
                                        }
                                        var defHopLblMetric = canvas.MeasureText(EditorOptions.RegisterCommand(1926), jp);
                                        var defHopLbl = defHopLblMetric.Width;
                                        var reformHopLblMetric = canvas.MeasureText(layout[sample].Hop.ToString(), jp);
                                        var newHopLbl = reformHopLblMetric.Width;
                                        if (traceView.ForSummary) {
                                            newHopLbl = defHopLbl;
                                        }
                                        canvas.DrawEllipse(new Rect(0, 1, headerHeight - 2, headerHeight - 2), null, new SolidBrush(color));
                                        // When the hop label is wider than the reference text, the
                                        // badge grows into a pill: a rectangle from the first
                                        // circle's centre plus a second circle shifted by the
                                        // extra width. For example, rowHeight 22 and 10 px extra
                                        // give circles at x 0 and 10. In summary mode the badge
                                        // stays a plain circle.
                                        if (newHopLbl > defHopLbl) {
                                            canvas.DrawRectangle(new Rect((headerHeight - 2) / 2, 1, newHopLbl - defHopLbl, headerHeight - 2), null, new SolidBrush(color));
                                            canvas.DrawEllipse(new Rect(newHopLbl - defHopLbl, 1, headerHeight - 2, headerHeight - 2), null, new SolidBrush(color));
                                        }
                                    }
                                }
                            }

                            // In summary mode the badge column shows only its badge; every other
                            // cell gets its text from ResolveSolution.
                            if (ComponentList.RegisterCommand(disk.Definition) == null || !traceView.ForSummary)
                            {
                                ResolveSolution(canvas, size, layout[sample], disk);
                            }
                        }
                        finally
                        {
                            canvas.RestoreState();
                        }
                    }
                    else
                    {
                        // The graph column is painted after all rows
                        lastColumns = disk;
                        viewX = columnWidth;
                    }

                    columnWidth += disk.DisplayState.Width;
                }
            }

            // The totals row is drawn only when the final destination was reached, one row below
            // the data plus 1 px and 1 px shorter. It uses the last layout row.
            if(traceLayout.FinalDestinationReached) {
                canvas.SaveState();
                try {
                    // Draw the total
                    canvas.Translate(0, (layout.Count+1)*headerHeight + 1);
                    DetachConfig(canvas, new Size(gridSize.Width, headerHeight - 1), layout.Last(), columns);
                }
                finally {
                    canvas.RestoreState();
                }
            }

            // Draw the graph
            if (lastColumns != null) {
                canvas.SaveState();
                try {
                    // The chart sits under the header at the chart column's x. It is rowHeight ×
                    // row count tall and scaled to MaxRouteLatency, with ZeroSamplesInSet choosing
                    // the plain fill.
                    canvas.Translate(viewX, headerHeight);
                    var graphSize = new Size(lastColumns.DisplayState.Width, headerHeight*layout.Count);
                    DisposeWindow(canvas, graphSize, layout, headerHeight, traceLayout.MaxRouteLatency, traceLayout.ZeroSamplesInSet);
                }
                finally {
                    canvas.RestoreState();
                }
            }
        }
    }
}
