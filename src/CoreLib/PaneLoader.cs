/*
 * Static extension methods that turn host, exception bundle, route tree, sample set tree and
 * comment objects into the matching SentinelMessages data objects, copying or converting fields
 * into message form. The methods are independent: none shares state or relies on another being
 * called first, and each builds a new message object on every call.
 */
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.Linq;
using Utils;
using Seldevel;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public static class PaneLoader
    {
	    public static MagHubShared.Messaging.Messages.SentinelMessages.
		    HostMessageData RegisterCommand(this Host self) => new MagHubShared.Messaging.Messages.SentinelMessages.HostMessageData
		    {
			    ObjectID = self.UpdateNumber,
			    HostID = self.HostID,
			    IPAddress = self.IPAddress.ToString(),
			    Hostname = self.HostName,
			    Alias = self.AliasName
		    };

	    public static MagHubShared.Messaging.Messages.SentinelMessages.
		    ExceptionBundleMessageData RegisterCommand(this ExceptionBundle self) => new MagHubShared.
		    Messaging.Messages.SentinelMessages.ExceptionBundleMessageData
	    {
		    // The bundle travels as a single JSON string with no indentation, which keeps the
		    // message compact.
		    ObjectID = self.CloudID,
		    ExceptionBundleJson = self.ToJson(Newtonsoft.Json.Formatting.None)
	    };

	    public static MagHubShared.Messaging.Messages.SentinelMessages.
		    RouteMessageData RegisterCommand(this RegistryTree self) => new MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData
		    {
			    ObjectID = self.RouteID,
			    HostIDs = self.Hosts.GetHostIDs()
		    };

	    public static MagHubShared.Messaging.Messages.SentinelMessages.
		    SampleSetMessageData RegisterCommand(this ComponentTree self)
	    {
		    // Latency values are packed into one byte array, which the destination buffer sizes at
		    // four bytes per value: for example, three latencies give 12 bytes.
		    var slatencesFloats =
			    self.HostLatencies.Values.ToArray();

		    var slatencesBytes =
			    ConnectionEventArgs.RegisterCommand(slatencesFloats.Length * 4);
		    // Buffer.BlockCopy copies the values' raw in-memory bytes, so the receiver must read
		    // them back with the same element type and byte order.
		    Buffer.BlockCopy(slatencesFloats, 0, slatencesBytes, 0, (int) BuilderConverter.RegisterCommand(slatencesBytes));

		    return new MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData
		    {
			    ObjectID = self.DbID,
			    SampleSetDateTime = EmulatorProviderSelectionType.InsertToolbar(self.TraceDatime),
			    IsStartTrace = self.IsStartTrace,
			    Latencies = slatencesBytes,
			    RouteID = self.RegisterCommand.RouteID,
			    TraceInterval = (uint) Math.Ceiling(self.TraceInterval.TotalMilliseconds)
		    };
	    }

	    public static MagHubShared.Messaging.Messages.SentinelMessages.
		    CommentMessageData RegisterCommand(this CommentToken self) => new MagHubShared.
		    Messaging.Messages.SentinelMessages.CommentMessageData
	    {
		    CommentID = self.CommentID,
		    CommentValue = self.Contents,
		    DateTime = EmulatorProviderSelectionType.InsertToolbar(self.Date),
		    ObjectID = self.UpdateNumber
	    };
    }
}
