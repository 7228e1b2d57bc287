/*
 * Remotable by-value payload for a comment change, carrying the affected comment and the action
 * taken on it.
 */
using System;
using Seldevel.Model;
using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	[ConstructClass(ConstructType.MarshalByValue)]
	public class CommentChangedArgs : ICommentChangeArgs
	{
		public CommentChangedArgs()
		{
		}

		public IComment Comment { get; set; }

		public CommentAction Action { get; set; }
	}
}
