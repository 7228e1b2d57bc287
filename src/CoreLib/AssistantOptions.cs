/*
 * Combines many ProgressInfo objects into one total ProgressInfo. IncreaseConnection sets the
 * total first. QuoteForm then registers each child and hooks its ProgressChanged event, so every
 * change recomputes the sum in ShowIcon. When a child completes, it is unhooked and removed; once
 * the list is empty, the total is detached and marked completed. The ProgressInfos list is the
 * lock object for all of this.
 */
using System;
using System.Collections.Generic;
using Wiry.Base32;
using Seldevel.Model;

namespace CoreLib
{
    internal class AssistantOptions
    {
        private ProgressInfo m_TotalProgressInfo;
        /// <summary>
        /// This is 100 ms in ticks (1,000,000), the shortest allowed gap between two text updates.
        /// </summary>
        private static readonly long s_ReportingIntervalTicks = TimeSpan.FromMilliseconds(100).Ticks;
        private float m_ReportedProgress;
        /// <summary>
        /// Progress must move by at least one percentage point (0.01 as a fraction) before new text
        /// is built.
        /// </summary>
        private const float ProgressReportingThreshold = 0.01f;
        private long m_LastUpdateTicks;
        private List<ProgressInfo> m_ProgressInfos = new List<ProgressInfo>();

        public List<ProgressInfo> ProgressInfos
        {
            get { return m_ProgressInfos; }
            private set { m_ProgressInfos = value; }
        }

        public ProgressInfo TotalProgressInfo
        {
            get { return m_TotalProgressInfo; }
            private set { m_TotalProgressInfo = value; }
        }

        public void IncreaseConnection(ProgressInfo totalProgressInfo)
        {
            TotalProgressInfo = totalProgressInfo;
        }

        public void QuoteForm(ProgressInfo progressInfo)
        {
            lock (ProgressInfos)
            {
                ProgressInfos.Add(progressInfo);
            }

            // The handler is kept in a variable so the same delegate can be unsubscribed on
            // completion.
            AssistantType handler = e => ShowIcon(progressInfo);

            progressInfo.ProgressChanged += handler;

            progressInfo.CurrentOperationsCompleted += () =>
            {
                progressInfo.ProgressChanged -= handler;

                ProgressInfo finalTotal = null;

                lock (ProgressInfos)
                {
                    ProgressInfos.Remove(progressInfo);
                    // The sum is recomputed after removal so the total reflects only the remaining
                    // children. Monitor locks are reentrant, so the nested lock in ShowIcon does
                    // not block.
                    ShowIcon(progressInfo);

                    if (ProgressInfos.Count == 0)
                    {
                        finalTotal = TotalProgressInfo;
                        TotalProgressInfo = null;
                    }
                }

                // Completion is signalled after leaving the lock, so subscribers of the total do
                // not run while ProgressInfos is held.
                if (finalTotal != null)
                    finalTotal.SetCurrentOperationCompleted();
            };
        }

        private void ShowIcon(ProgressInfo progressInfo)
        {
            string updatedOperationText = WindowLoader.reasonEnabled;
            float progressPercent = 0;

            lock (ProgressInfos)
            {
                // With no total attached, for example after the last child completed, nothing is
                // updated.
                if (TotalProgressInfo == null)
                    return;

                TotalProgressInfo.TotalOperations = 0;
                TotalProgressInfo.CompletedOperations = 0;

                foreach (var pi in ProgressInfos)
                {
                    TotalProgressInfo.TotalOperations += pi.TotalOperations;
                    TotalProgressInfo.CompletedOperations += pi.CompletedOperations;
                }

                progressPercent = TotalProgressInfo.CompletedOperations / TotalProgressInfo.TotalOperations;

                // Example: if 0.30 was last reported and progress is now 0.305, the 0.005
                // difference is below the threshold and the text keeps its initial value. At 0.31
                // the time check decides.
                if (Math.Abs(m_ReportedProgress - progressPercent) >= ProgressReportingThreshold)
                {
                    var currentTicks = ProjectType.RegisterCommand();
                    if (currentTicks - m_LastUpdateTicks >= s_ReportingIntervalTicks)
                    {
                        m_LastUpdateTicks = currentTicks;

                        m_ReportedProgress = progressPercent;

                        updatedOperationText = String.Format(EditorOptions.RegisterCommand(84518),
                            TotalProgressInfo.CompletedOperations, TotalProgressInfo.TotalOperations);
                    }
                }
            }

            // Progress is pushed as a 0–100 percentage. The call is skipped only while the text is
            // still null, which depends on the initial WindowLoader.reasonEnabled value.
            if (updatedOperationText != null)
            {
                TotalProgressInfo.UpdateProgress(progressPercent * 100F, updatedOperationText);
            }
        }
    }
}
