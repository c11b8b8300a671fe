/*
 * Same signature as the done handler: native pointer plus size.
 */
namespace WaveLib
{
	public delegate void BufferFillEventHandler(System.IntPtr data, int size);
}
