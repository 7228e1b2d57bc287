using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CoreLib
{
	/// <summary>
	/// The stores the licence service keeps its validation dates in. Each store gets the dates
	/// encrypted under its own key.
	/// </summary>
	public class ConnectionSet
	{
		private readonly List<ReferenceStream> m_Items = new List<ReferenceStream>();

		public void SaveFunction(ReferenceStream item)
		{
			lock (m_Items)
			{
				m_Items.Add(item);
			}
		}

		/// <summary>
		/// Writes the earliest acceptable date, the last and the next validation date (UTC ticks)
		/// to every store.
		/// </summary>
		public void ReduceControl(DateTime minDate, DateTime lastValidationDate, DateTime nextValidationDate)
		{
			string text = string.Join(";", new[] { minDate, lastValidationDate, nextValidationDate }
				.Select(d => d.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)));
			byte[] data = Encoding.UTF8.GetBytes(text);
			lock (m_Items)
			{
				foreach (var item in m_Items)
				{
					item.IncreaseConnection(Utils.Crypto.Encrypt(data, item.EncryptionKey));
				}
			}
		}
	}
}
