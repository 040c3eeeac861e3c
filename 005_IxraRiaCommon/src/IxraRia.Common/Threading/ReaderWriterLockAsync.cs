using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxraRia.Common.Threading
{
    /// <summary>
    /// Implements a reader-writer lock using two semaphores:
    /// <br></br> - One semaphore is used to manage access to the lock itself. It ensures that a single writer can acquire the lock and that readers are blocked while a writer holds it.
    /// <br></br> - The other semaphore is used to limit the number of concurrent readers. This prevents an unbounded number of readers from entering the critical section and potentially causing performance issues.
    /// </summary>
    public sealed class ReaderWriterLockAsync : IDisposable
    {
        #region Fields and Constructor
        /// <summary>
        /// The write semaphore is held by one writer or by the reader group as a whole. The first
        /// reader in takes it and the last one out releases it.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphore;
        private readonly SemaphoreSlim _readSemaphore;
        private readonly SemaphoreSlim _readerCountSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
        private int _readerCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReaderWriterLockAsync"/> class.
        /// </summary>
        /// <param name="maxReadersCount">The maximum number of readers allowed to access the lock concurrently. Default is <see cref="Int32.MaxValue"/>.</param>
        public ReaderWriterLockAsync(int maxReadersCount = Int32.MaxValue)
        {
            this._writeSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
            // maxReadersCount caps concurrent readers; a value below 1 makes the SemaphoreSlim
            // constructor throw.
            this._readSemaphore = new SemaphoreSlim(initialCount: maxReadersCount, maxCount: maxReadersCount);
        }
        #endregion

        /// <summary>
        /// Provides an asynchronous mechanism for acquiring a read lock, allowing multiple readers to access a critical section while preventing writers from acquiring the lock until all readers have released it.
        /// </summary>
        public async Task<IDisposable> ReadLockAsync()
        {
            // A reader slot is taken first, so at most maxReadersCount readers get this far.
            await this._readSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);

            // Serialises the count change with the first reader's wait. Later readers queue here
            // until the group actually holds the write semaphore.
            await this._readerCountSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (Interlocked.Increment(ref this._readerCount) == 1)
                    await this._writeSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                this._readerCountSemaphore.Release();
            }

            return new DisposableAction(() =>
            {
                // The last reader out releases the write semaphore for the group.
                var readerCount = Interlocked.Decrement(ref this._readerCount);

                if (readerCount == 0)
                    this._writeSemaphore.Release();

                // The reader slot is released after the group lock, in reverse order of
                // acquisition.
                this._readSemaphore.Release();
            });
        }

        /// <summary>
        /// Provides an asynchronous mechanism for acquiring a write lock, ensuring exclusive access to the protected resource by blocking other readers and writers until the lock is released.
        /// </summary>
        public async Task<IDisposable> WriteLockAsync(CancellationToken cancellationToken = default)
        {
            // While any reader is in, the group holds this semaphore, so a writer waits for the
            // reader count to reach zero.
            await this._writeSemaphore.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return new DisposableAction(() => this._writeSemaphore.Release());
        }

        /// <summary>
        /// Provides an asynchronous mechanism for acquiring a read lock that can be upgraded to a write lock, allowing multiple readers to access the resource while ensuring that a writer can acquire exclusive access when necessary.
        /// </summary>
        public async Task<IDisposable> UpgradeableReadLockAsync()
        {
            // Entry is the same as ReadLockAsync; only the returned handle differs.
            await this._readSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);

            await this._readerCountSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (Interlocked.Increment(ref this._readerCount) == 1)
                    await this._writeSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                this._readerCountSemaphore.Release();
            }

            return new UpgradeableDisposableAction(this);
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="ReaderWriterLockAsync"/> class.
        /// </summary>
        /// <remarks>Calling <see cref="Dispose"/> allows the resources used by this <see cref="ReaderWriterLockAsync"/> to be reallocated for
        /// other purposes. After <see cref="Dispose"/> is called, the <see cref="ReaderWriterLockAsync"/> cannot be used.</remarks>
        public void Dispose()
        {
            this._writeSemaphore.Dispose();
            this._readSemaphore.Dispose();
            this._readerCountSemaphore.Dispose();
        }

        #region Helper Classes

        private class DisposableAction(Action action) : IDisposable
        {
            #region Fields
            private readonly Action _action = action ?? throw new ArgumentNullException(nameof(action));
            private bool _isDisposed;
            #endregion

            /// <summary>
            /// Releases all resources used by the current instance of the <see cref="DisposableAction"/> class.
            /// </summary>
            /// <remarks>Calling <see cref="Dispose"/> allows the resources used by this <see cref="DisposableAction"/> to be reallocated for
            /// other purposes.</remarks>
            public void Dispose()
            {
                // A second Dispose is a no-op, so a semaphore is never released twice through one
                // handle.
                if (this._isDisposed)
                    return;

                this._action.Invoke();
                this._isDisposed = true;
            }
        }

        private class UpgradeableDisposableAction(ReaderWriterLockAsync lockInstance) : IDisposable
        {
            #region Fields
            private readonly ReaderWriterLockAsync _lock = lockInstance ?? throw new ArgumentNullException(nameof(lockInstance));
            private bool _isDisposed;
            #endregion

            /// <summary>
            /// Upgrades the current read lock to a write lock, allowing exclusive access to the resource.
            /// </summary>
            public async Task<IDisposable> UpgradeToWriteLockAsync()
            {
                await this._lock._writeSemaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
                return new DisposableAction(() => this._lock._writeSemaphore.Release());
            }

            /// <summary>
            /// Releases all resources used by the current instance of the <see cref="UpgradeableDisposableAction"/> class.
            /// </summary>
            /// <remarks>Calling <see cref="Dispose"/> allows the resources used by this <see cref="UpgradeableDisposableAction"/> to be reallocated for
            /// other purposes.</remarks>
            public void Dispose()
            {
                if (this._isDisposed)
                    return;

                // Releases the read lock the same way as the ReadLockAsync handle.
                var readerCount = Interlocked.Decrement(ref this._lock._readerCount);

                if (readerCount == 0)
                    this._lock._writeSemaphore.Release();

                this._lock._readSemaphore.Release();

                this._isDisposed = true;
            }
        }
        #endregion
    }
}
