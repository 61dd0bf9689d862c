/*
 * Forwards the HTTP server's mock-control calls unchanged to a MockTokenProvider, so the server
 * depends only on the IMockControl role.
 */
using System.Collections.Generic;
using System.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>Mock token sağlayıcının HTTP denetim yüzüne (rol) adaptörü.</summary>
    public sealed class MockControlAdapter : IMockControl
    {
        private readonly MockTokenProvider _provider;

        public MockControlAdapter(MockTokenProvider provider)
        {
            _provider = provider;
        }

        public void SetConnected(bool connected) => _provider.SetConnected(connected);

        public void SetDeviceIndex(int index) => _provider.SetDeviceIndex(index);

        /// <summary>
        /// Passes the provider a fresh array copy of the list, in the given order.
        /// </summary>
        public void Enqueue(IReadOnlyList<MockBehavior> behaviors) => _provider.Enqueue(behaviors.ToArray());
    }
}
