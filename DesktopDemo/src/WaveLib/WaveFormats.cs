/*
 * Wave format tags: integer PCM samples and floating-point samples.
 */
namespace WaveLib
{

	public enum WaveFormats {
		Pcm = 1,  
	  Float = 3,
	}
}
