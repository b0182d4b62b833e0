/*
 * Wraps ReaderWriterLockSlim modes in disposable scopes for using blocks. Each constructor takes
 * the lock, and Dispose releases it only if the current thread still holds that mode, so disposing
 * twice does nothing more.
 */
using System;
using System.Threading;

namespace Galtarix.Licensing
{
	internal class UpgradeableReadScope : IDisposable
	{
		private readonly ReaderWriterLockSlim _lock;

		internal UpgradeableReadScope(ReaderWriterLockSlim readLock)
		{
			this._lock = readLock;
			this._lock.EnterUpgradeableReadLock();
		}

		public void Dispose()
		{
			if (this._lock != null && this._lock.IsUpgradeableReadLockHeld)
			{
				this._lock.ExitUpgradeableReadLock();
			}
		}
	}

	/// <summary>
	/// Holds a read lock for the lifetime of a using block.
	/// </summary>
	internal class ReadLockScope : IDisposable
	{
		private readonly ReaderWriterLockSlim _lock;

		internal ReadLockScope(ReaderWriterLockSlim readLock)
		{
			this._lock = readLock;
			this._lock.EnterReadLock();
		}

		public void Dispose()
		{
			if (this._lock.IsReadLockHeld)
			{
				this._lock.ExitReadLock();
			}
		}
	}

	internal class WriteLockScope : IDisposable
	{
		private readonly ReaderWriterLockSlim _lock;

		/// <summary>
		/// If the thread already holds the write lock, _lock stays null, so only the outermost
		/// scope releases it. A held read lock is released first because the lock cannot upgrade
		/// from read to write. It is not taken again on Dispose.
		/// </summary>
		internal WriteLockScope(ReaderWriterLockSlim lockSlim)
		{
			if (!lockSlim.IsWriteLockHeld)
			{
				this._lock = lockSlim;
				if (this._lock.IsReadLockHeld)
				{
					this._lock.ExitReadLock();
				}
				this._lock.EnterWriteLock();
			}
		}

		public void Dispose()
		{
			if (this._lock != null && this._lock.IsWriteLockHeld)
			{
				this._lock.ExitWriteLock();
			}
		}
	}
}
