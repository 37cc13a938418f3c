using System.Threading;

namespace Galvotec.Pos.Server.Purchasing
{
    /// <summary>
    /// Broj verzije PURCHASING cache-a — singleton sa Interlocked brojacem; Bump oznacava da je cache zastareo.
    /// </summary>
    public sealed class PurchasingCacheVersion
    {
        private long _value;

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms, too.
        /// </summary>
        public long Value => Interlocked.Read(ref _value);

        public void Bump()
        {
            // Any change in the value means caches built under an older value are stale.
            Interlocked.Increment(ref _value);
        }
    }
}
