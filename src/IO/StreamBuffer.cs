#region References
using System;
using System.IO;
using System.Threading.Tasks;
#endregion

namespace TordaVan.Patch.IO
{
	/// <summary>
	/// A block of memory that one segment of a transfer is read into and written out from.
	/// </summary>
	public sealed class StreamBuffer : IDisposable
	{
		private byte[] _Buffer;

		public StreamBuffer(long size)
		{
			_Buffer = new byte[size];
		}

		/// <summary>
		/// Reads count bytes from src and gives count; a source that ends first is a failed
		/// transfer and throws EndOfStreamException.
		/// </summary>
		public long ReadFromStream(Stream src, long offset, long count)
		{
			long read = 0L;

			while (read < count)
			{
				int n = src.Read(_Buffer, (int)(offset + read), (int)(count - read));

				if (n <= 0)
				{
					throw new EndOfStreamException();
				}

				read += n;
			}

			return read;
		}

		/// <summary>
		/// Writes count bytes from offset to dst at its position, and gives count.
		/// </summary>
		public async Task<long> WriteToStreamAsync(Stream dst, long offset, long count)
		{
			await dst.WriteAsync(_Buffer, (int)offset, (int)count).ConfigureAwait(false);
			return count;
		}

		public void Dispose()
		{
			_Buffer = null;
		}
	}
}
