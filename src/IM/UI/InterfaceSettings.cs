using System;
using System.Collections.Generic;
using agsXMPP.protocol.client;
using CalvaVan.Serialization;
using agsXMPP;
using CalvaVan.Utility;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Provides access to the configuration of the application.
	/// </summary>
	internal class InterfaceSettings : ISettings, ICloneable
	{
		#region Private fields
		private Presence m_lastPresence;
		/// <summary>
		/// This starts empty rather than null, so a save always writes a QuickText entry.
		/// </summary>
		private string[] m_quickText = new string[0];
		#endregion

		#region Public fields
		/// <summary>
		/// The groups the user has collapsed.
		/// </summary>
		public List<string> CollapsedGroups = new List<string>();
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="InterfaceSettings"/> class.
		/// </summary>
		public InterfaceSettings()
		{
			// The culture's native name is matched against ProgramLanguage; any unmatched culture
			// gets English. RequestMessageDeliveryReport is not set here and so starts false.
			this.Language = LanguageMapping.GetProgramLanguage(System.Globalization.CultureInfo.CurrentUICulture);
			this.LaunchCount = 0;
			// A new ID is created on every construction. A value loaded from a settings file then
			// replaces it.
			this.InstallationID = Guid.NewGuid();

			this.ChatStyle = CalvaVan.IM.UI.ChatStyle.Clear;
			this.ChatFontSize = FontSize.Normal;
			this.LargeMessageField = false;

			this.ShowOffline = false;
			this.ShowGroups = false;
			this.SaveLogs = false;
			this.RestoreStatus = true;
			this.SendErrorReports = true;
			this.SendUsageData = true;
			this.AlwaysShowSip = true;
			this.SaveXmlLog = false;

		}
		#endregion

		#region Public properties

		/// <summary>
		/// Gets or sets the language that should be displayed
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public ProgramLanguage Language { get; set; }

		/// <summary>
		/// Gets or sets the number of times the program has been launched so far.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public int LaunchCount { get; set; }

		/// <summary>
		/// Gets or sets the ID of this installation.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public Guid InstallationID { get; set; }

		/// <summary>
		/// Gets or sets the type of chat style being used.
		/// </summary>
		[VisibleOption]
		[SimpleSerializer.SavedAttribute]
		public ChatStyle ChatStyle { get; set; }

		/// <summary>
		/// Gets or sets the size of the font used in chat.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public FontSize ChatFontSize { get; set; }

		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public bool LargeMessageField { get; set; }

		/// <summary>
		/// Returns true if this object is valid for saving
		/// </summary>
		public bool IsValid
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets or sets the showOffline.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public bool ShowOffline { get; set; }

		/// <summary>
		/// Gets or sets the showGroups.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public bool ShowGroups { get; set; }

		/// <summary>
		/// Gets or sets the saveLogs.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public bool SaveLogs { get; set; }

		/// <summary>
		/// Sets a value indicating whether the SIP should always be displayed.
		/// </summary>
		[Obsolete]
		public bool ShowSip
		{
			// This is write-only and has no Saved attribute, so it is never saved. An old ShowSip
			// entry is read only when loading with ignoreErrors.
			set
			{
				AlwaysShowSip = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to restore the status online when the program launches.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public bool RestoreStatus { get; set; }

		/// <summary>
		/// Gets or sets the last ShowType used, or null if unknown.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public ShowType? LastShowType
		{
			get
			{
				if (m_lastPresence != null)
				{
					return m_lastPresence.Show;
				}
				else
				{
					return null;
				}
			}
			set
			{
				// This setter rebuilds the presence using the current LastStatus. Loading
				// LastShowType after LastStatus keeps the status; setting it to null discards the
				// status.
				m_lastPresence = value.HasValue ? new Presence(value.Value, LastStatus) : null;
			}
		}

		/// <summary>
		/// Gets or sets the last status used, or null if unknown.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public string LastStatus
		{
			get
			{
				if (m_lastPresence != null)
				{
					return m_lastPresence.Status;
				}
				else
				{
					return null;
				}
			}
			set
			{
				// The status is dropped when there is no presence yet, so LastShowType must be
				// loaded before LastStatus.
				if (m_lastPresence != null)
				{
					m_lastPresence.Status = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the last presence status.
		/// </summary>
		/// <value>The last presence.</value>
		public Presence LastPresence { get { return m_lastPresence; } set { m_lastPresence = value; } }

		/// <summary>
		/// Gets or sets the quick text that the user has entered
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public string[] QuickText
		{
			get
			{
				return m_quickText;
			}
			set
			{
				// Remove white space
				List<string> newQuickText = new List<string>(value);
				// Entries made only of whitespace are removed; the other entries are kept
				// untrimmed. A null array throws from the List constructor.
				newQuickText.RemoveAll(delegate(string s)
				{
					return s.Trim().Length == 0;
				});

				m_quickText = newQuickText.ToArray();
			}
		}

		/// <summary>
		/// Gets or sets the collapsed groups, as an array
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public string[] CollapsedGroupsArray
		{
			// CollapsedGroups is a field, which the serializer does not see, so it is saved
			// through this array property.
			get
			{
				return CollapsedGroups.ToArray();
			}
			set
			{
				// This replaces the list rather than filling the existing one, so clones taken
				// earlier keep the old list.
				CollapsedGroups = new List<string>(value);
			}
		}

		/// <summary>
		/// Gets or sets whether the user wants to send error reports.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		[AdvancedOption]
		public bool SendErrorReports { get; set; }

		/// <summary>
		/// Gets or sets whether the user wants to send usage data.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		[AdvancedOption]
		public bool SendUsageData { get; set; }

		/// <summary>
		/// Gets or sets whether the user wants to send a delivery report with
		/// each message.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		[AdvancedOption]
		public bool RequestMessageDeliveryReport { get; set; }

		/// <summary>
		/// Gets or sets whether the user wants the system SIP to be visible.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		[AdvancedOption]
		public bool AlwaysShowSip { get; set; }

		/// <summary>
		/// Gets or sets whether to save the log of all XML in and out of the system
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		[AdvancedOption]
		public bool SaveXmlLog { get; set; }

		#endregion

		#region ICloneable Members

		/// <summary>
		/// This is a shallow copy. CollapsedGroups, the quick text array and the last presence are
		/// shared with the original until a setter replaces them.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		#endregion
	}

}
