using System;

namespace CoreLib
{
    /// <summary>
    /// A session's target description: the target as typed (its first word is the address or
    /// name traced), then, when an alias was given, the alias after the separator the loaders
    /// append it with.
    /// </summary>
    internal static class TargetDescriptionText
    {
        internal static TargetDescriptionParts Parse(this string description)
        {
            string target = description;
            string alias = null;
            string separator = EditorOptions.RegisterCommand(1743);
            int at = description.IndexOf(separator, StringComparison.Ordinal);
            if (at >= 0)
            {
                target = description.Substring(0, at);
                alias = description.Substring(at + separator.Length);
            }
            target = target.Trim();
            return new TargetDescriptionParts
            {
                NetProtocol = target.Split(new[] { ' ' }, 2)[0],
                ClientName = string.IsNullOrWhiteSpace(alias) ? target : alias.Trim()
            };
        }
    }

    /// <summary>
    /// NetProtocol is the address or name traced, ClientName the name shown for the session.
    /// </summary>
    internal class TargetDescriptionParts
    {
        public string NetProtocol { get; set; }

        public string ClientName { get; set; }
    }
}
