using System;
using Microsoft.Win32;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// A notification class: how the device announces notifications with a given Guid. The device
	/// keeps each class in HKEY_CURRENT_USER\ControlPanel\Notifications\{guid}.
	/// </summary>
	public class NotificationClass
	{
		private const string NotificationsKey = @"ControlPanel\Notifications\";

		public string Name { get; set; }
		public NotificationOptions Options { get; set; }
		/// <summary>
		/// The sound played, or null for none.
		/// </summary>
		public string WaveFile { get; set; }
		/// <summary>
		/// How long the message stays on screen, in seconds.
		/// </summary>
		public int Duration { get; set; }

		/// <summary>
		/// The device's default notification class; empty when the device has none.
		/// </summary>
		public static NotificationClass Default
		{
			get { return Read("Default") ?? new NotificationClass(); }
		}

		/// <summary>
		/// Returns the class stored under the Guid, or null if there is none.
		/// </summary>
		public static NotificationClass Get(Guid guid)
		{
			return Read(guid.ToString("B"));
		}

		public static void Set(Guid guid, NotificationClass notification)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NotificationsKey + guid.ToString("B"))) {
				key.SetValue("", notification.Name);
				key.SetValue("Options", unchecked((int)notification.Options), RegistryValueKind.DWord);
				key.SetValue("Duration", notification.Duration, RegistryValueKind.DWord);
				if (notification.WaveFile != null) {
					key.SetValue("Wave", notification.WaveFile);
				}
			}
		}

		private static NotificationClass Read(string name)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(NotificationsKey + name)) {
				if (key == null) {
					return null;
				}
				NotificationClass result = new NotificationClass();
				result.Options = (NotificationOptions)unchecked((uint)Convert.ToInt32(key.GetValue("Options", 0)));
				result.WaveFile = key.GetValue("Wave") as string;
				result.Duration = Convert.ToInt32(key.GetValue("Duration", 0));
				return result;
			}
		}
	}
}
