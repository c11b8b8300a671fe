/*
 * Delegate signature for callbacks given a native data pointer and size.
 */
namespace WaveLib
{

	public delegate void BufferDoneEventHandler(System.IntPtr data, int size);
}
