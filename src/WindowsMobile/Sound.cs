/*
 * Plays sounds through the Windows CE PlaySound call, either from a file path (held per instance
 * or passed directly) or by a system sound alias. Both kinds of call set the asynchronous flag, so
 * they return without waiting for the sound to finish.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CalvaVan.WindowsMobile
{
	public class Sound
	{
		[DllImport("coredll.dll", EntryPoint = "PlaySound")]
		private static extern int PlaySound(string szSound, IntPtr hMod, SoundFlags flags);

		[DllImport("coredll.dll", EntryPoint = "PlaySound")]
		private static extern int WCE_PlaySoundBytes(byte[] szSound, IntPtr hMod, SoundFlags flags);

		/// <summary>
		/// Flag values passed to PlaySound, combined with bitwise OR.
		/// </summary>
		[Flags]
		public enum SoundFlags : int
		{
			SND_SYNC = 0x0000,
			SND_ASYNC = 0x0001,
			SND_NODEFAULT = 0x0002,
			SND_MEMORY = 0x0004,
			SND_LOOP = 0x0008,
			SND_NOSTOP = 0x0010,
			SND_NOWAIT = 0x00002000,
			SND_ALIAS = 0x00010000,
			SND_ALIAS_ID = 0x00110000,
			SND_FILENAME = 0x00020000,
			SND_RESOURCE = 0x00040004,
			SND_PURGE = 0x00000040,
			SND_APPLICATION = 0x00000080,
		}


		string m_fileName;

		public Sound(string fileName) 
		{
			m_fileName = fileName;
		}

		public void Play()
		{
			Play(m_fileName);
		}

		public static void Play(string fileName)
		{
			PlaySound(fileName, IntPtr.Zero, (SoundFlags.SND_FILENAME | SoundFlags.SND_ASYNC));
		}

		public static void PlayStandardSound(string soundName)
		{
			PlaySound(soundName, IntPtr.Zero, (SoundFlags.SND_ALIAS | SoundFlags.SND_ASYNC));
		}
	}
}
