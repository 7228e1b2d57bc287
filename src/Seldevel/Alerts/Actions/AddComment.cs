/*
 * Adds a comment, stamped with the current UTC time, to the collector's timeline whenever the
 * alert fires. The test path posts the separate TestComment text instead and reports any failure
 * as a message string.
 */
using System;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
	public class AddComment : AlertAction
	{
		public AddComment()
		{
		}

		public override string TypeID => "AddComment";

		public override string TypeName => "AddComment";

		[Setting]
		public string Comment
		{
			get;
			set;
		}

		[Setting("This is a test comment")]
		public string TestComment
		{
			get;
			set;
		}

		protected override void PerformStart()
		{
		}

		public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			AddCommentToTimegraph();
		}

		public override string PerformTestAlert()
		{
			try
			{
				Collector.UpdateComment(new CommentToken(DateTime.UtcNow, TestComment), CommentAction.Create);
			}
			catch (Exception exc)
			{
				// Walks down to the innermost exception so the caller sees the root-cause message
				// rather than a wrapper's. A null return means the comment was created.
				while (exc.InnerException != null)
				{
					exc = exc.InnerException;
				}
				return exc.Message;
			}
			return null;
		}

		protected override void PerformStop()
		{
		}

		public void AddCommentToTimegraph()
		{
			var comment = Collector.UpdateComment(new CommentToken(DateTime.UtcNow, Comment),
				CommentAction.Create);
		}
	}
}
