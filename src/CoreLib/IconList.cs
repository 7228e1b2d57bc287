using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// The network interfaces a trace can be sent from, for the settings pages.
    /// </summary>
    public static class IconList
    {
        /// <summary>
        /// One entry per interface that is up and is not the loopback. An interface the system cannot
        /// describe is left out and its error goes to onError.
        /// </summary>
        public static List<ViewHelper> SearchStore(Action<Exception> onError)
        {
            var result = new List<ViewHelper>();
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException ex)
            {
                onError(ex);
                return result;
            }
            foreach (var networkInterface in interfaces)
            {
                try
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up
                        && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        result.Add(new NetworkInterfaceData(networkInterface));
                    }
                }
                catch (NetworkInformationException ex)
                {
                    onError(ex);
                }
            }
            return result;
        }
    }
}
