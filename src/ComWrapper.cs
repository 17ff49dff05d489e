/*
 * Holds a COM object and releases it through Marshal.ReleaseComObject when the wrapper is disposed
 * or finalized, so callers can scope the object with a using block.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Runtime.InteropServices;

namespace POPCORN
{
    class ComWrapper<T> : IDisposable
    {
        private bool disposedValue;

        public T ComObject { get; }

        public ComWrapper(T comObject)
        {
            this.ComObject = comObject;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag keeps the release to one call, since the finalizer still runs after Dispose
            // and would otherwise release the same object again.
            if (!this.disposedValue)
            {
                Marshal.ReleaseComObject(this.ComObject);

                this.disposedValue = true;
            }
        }

        ~ComWrapper()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを 'Dispose(bool disposing)' メソッドに記述します
            Dispose(disposing: true);
        }
    }
}
