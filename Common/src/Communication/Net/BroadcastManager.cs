using Common.Abstracts;
using UPyTool.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System;
using System.Net.Sockets;
using System.Linq;

namespace Common.Communication.Net
{
    class BroadcastManager : IBroadcastManager
    {
        private readonly ISimpleLogger logHelper;

        public BroadcastManager(ISimpleLogger logHelper)
        {
            this.logHelper = logHelper ?? throw new ArgumentNullException(nameof(logHelper));
        }

        /// <summary>
        /// Broadcasts on every IPv4 adapter and reports each device that answers to func.
        /// </summary>
        public Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string searchPro,int LocalPort)
        {
            return SendBroadcast(token, func, LocalPort, searchPro);
        }

        /// <summary>
        /// All adapters bind to the same LocalPort, one socket each.
        /// </summary>
        private async Task SendBroadcast(CancellationToken token, Func<DiscoveredDevice, Task> func, int LocalPort, string searchPro = "www.fenrinix.cn:48899")
        {
            // Each search keeps its own sockets, so searches running at the same time stay apart.
            IList<BroadcastClass> broadcastClasses = new List<BroadcastClass>();
            try
            {
                foreach ((NetworkInterface adapter, IPAddressInformation address) item in BroadcastAllNetwork())
                {
                    BroadcastClass broadcastClass = new BroadcastClass(item.adapter.Name, item.address.Address, LocalPort, searchPro, token, CreateDiscoveredFunc(func),logHelper);
                    broadcastClasses.Add(broadcastClass);
                }
            }
            catch
            {
                // A socket that cannot bind ends the search; those already open are stopped first.
                await Task.WhenAll(broadcastClasses.Select(i => i.Stop()));
                throw;
            }

            // Replies are collected for about a second without blocking the caller; Stop then waits
            // for receive loops that run until the token is cancelled.
            await Task.Delay(1000);
            await Task.WhenAll(broadcastClasses.Select(i => i.Stop()));
            logHelper.Debug("end broadcast");
        }

        private Func<DiscoveredDevice, Task> CreateDiscoveredFunc(Func<DiscoveredDevice, Task> func)
        {
            var func1 = new Func<DiscoveredDevice, Task>((d) =>
            {
                return func.Invoke(d);
            });
            return func1;
        }

        private static bool IsPreferred(UnicastIPAddressInformation addressInfo)
        {
            try
            {
                return addressInfo.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
            }
            catch (NotImplementedException)
            {
                // Mono gap: Mono on Linux cannot give DuplicateAddressDetectionState and throws;
                // such an address counts as usable.
                return true;
            }
        }

        private static IEnumerable<(NetworkInterface adapter, UnicastIPAddressInformation address)> BroadcastAllNetwork()
        {

            NetworkInterface[] tempAdapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in tempAdapters)
            {
                IPInterfaceProperties ipProperties = adapter.GetIPProperties();
                foreach (UnicastIPAddressInformation AddressInfo in ipProperties.UnicastAddresses)
                {
                    // Only preferred IPv4 addresses are used, which leaves out addresses still
                    // being checked or marked duplicate.
                    if (AddressInfo.Address.AddressFamily == AddressFamily.InterNetwork && IsPreferred(AddressInfo))
                    {
                        yield return (adapter, AddressInfo);
                    }
                }
            }

        }
    }
}
