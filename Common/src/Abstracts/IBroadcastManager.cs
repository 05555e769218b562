/*
 * Declares one asynchronous search taking a cancellation token, a DiscoveredDevice callback,
 * search text and a local port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UPyTool.Models;

namespace Common.Abstracts
{
    public interface IBroadcastManager
    {
        Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string searchPro, int LocalPort);
    }
}
