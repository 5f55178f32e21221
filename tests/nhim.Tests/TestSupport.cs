using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using agsXMPP;
using CalvaVan.IM;
using CalvaVan.IM.UI;
using CalvaVan.WindowsMobile;
using Xunit;

// Program keeps process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaVan.Tests
{
	/// <summary>
	/// A fresh data folder for each test (Program.DataDirectory follows XDG_CONFIG_HOME under Mono),
	/// and reflection for the program's private members, which the tests reach as the program does.
	/// </summary>
	internal static class Sandbox
	{
		private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static string NewDataDirectory()
		{
			string root = Path.Combine(Path.GetTempPath(), "nhim-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
			return Program.DataDirectory;
		}

		/// <summary>
		/// Runs Program.Init in a new data folder, with the settings file written first when given.
		/// </summary>
		public static void InitProgram(Action<NHSettings> settings = null)
		{
			NewDataDirectory();
			SetField(typeof(Program), "m_settingsFileName", "nhim.xml");
			if (settings != null) {
				NHSettings s = new NHSettings();
				settings(s);
				Directory.CreateDirectory(Program.DataDirectory);
				CalvaVan.Serialization.SimpleSerializer.Save(s, Path.Combine(Program.DataDirectory, "nhim.xml"));
			}
			Assert.True((bool)Call(typeof(Program), "Init"));
		}

		/// <summary>A fresh account name, for a user registered in band.</summary>
		public static string NewUser()
		{
			return "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		public static string SettingsPath
		{
			get { return Path.Combine(Program.DataDirectory, "nhim.xml"); }
		}

		public static NHSettings SavedSettings()
		{
			NHSettings s = new NHSettings();
			CalvaVan.Serialization.SimpleSerializer.Load(s, SettingsPath, true);
			return s;
		}

		/// <summary>
		/// Calls a method of an object, or a static one when target is a Type.
		/// </summary>
		public static object Call(object target, string name, params object[] args)
		{
			Type type = target as Type ?? target.GetType();
			for (; type != null; type = type.BaseType) {
				foreach (MethodInfo method in type.GetMethods(Any | BindingFlags.DeclaredOnly)) {
					if (method.Name == name && method.GetParameters().Length == args.Length) {
						try {
							return method.Invoke(target is Type ? null : target, args);
						} catch (TargetInvocationException ex) {
							throw ex.InnerException;
						}
					}
				}
			}
			throw new MissingMethodException(name);
		}

		public static T Get<T>(object target, string name)
		{
			for (Type type = target as Type ?? target.GetType(); type != null; type = type.BaseType) {
				object instance = target is Type ? null : target;
				FieldInfo field = type.GetField(name, Any | BindingFlags.DeclaredOnly);
				if (field != null)
					return (T)field.GetValue(instance);
				PropertyInfo property = type.GetProperty(name, Any | BindingFlags.DeclaredOnly);
				if (property != null)
					return (T)property.GetValue(instance, null);
			}
			throw new MissingMemberException(name);
		}

		public static void SetField(object target, string name, object value)
		{
			for (Type type = target as Type ?? target.GetType(); type != null; type = type.BaseType) {
				FieldInfo field = type.GetField(name, Any | BindingFlags.DeclaredOnly);
				if (field != null) {
					field.SetValue(target is Type ? null : target, value);
					return;
				}
			}
			throw new MissingFieldException(name);
		}

		/// <summary>
		/// Clicks a menu item of a form's main menu, found by its text anywhere in the menu tree.
		/// </summary>
		public static void Click(Form form, string text)
		{
			MenuItem item = FindMenuItem(form.Menu.MenuItems, text);
			Assert.True(item != null, "no menu item " + text);
			item.PerformClick();
		}

		public static MenuItem FindMenuItem(Menu.MenuItemCollection items, string text)
		{
			foreach (MenuItem item in items) {
				if (item.Text == text)
					return item;
				MenuItem found = FindMenuItem(item.MenuItems, text);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	/// <summary>
	/// Answers the dialogs that the program opens, in order: each answer gets the next form of its
	/// type that is open and not answered yet. A timer on the test's thread looks for them, since
	/// the dialogs run modal loops there.
	/// </summary>
	internal sealed class Dialogs : IDisposable
	{
		private readonly Queue<KeyValuePair<Type, Action<Form>>> m_answers = new Queue<KeyValuePair<Type, Action<Form>>>();
		private readonly List<Form> m_answered = new List<Form>();
		private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

		public Dialogs()
		{
			m_timer.Interval = 200;
			m_timer.Tick += Tick;
			m_timer.Start();
		}

		/// <summary>
		/// Queues an answer for the next open form whose type is T or whose type name is typeName
		/// (MessageBox's form is internal to Mono).
		/// </summary>
		public Dialogs Then<T>(Action<T> answer) where T : Form
		{
			m_answers.Enqueue(new KeyValuePair<Type, Action<Form>>(typeof(T), f => answer((T)f)));
			return this;
		}

		/// <summary>
		/// Answers the next message box with the given result, and keeps its text in Shown.
		/// </summary>
		public Dialogs ThenMessageBox(DialogResult result)
		{
			m_answers.Enqueue(new KeyValuePair<Type, Action<Form>>(null, f => {
				MessageBoxTexts.Add(TextOf(f));
				f.DialogResult = result;
			}));
			return this;
		}

		public readonly List<string> MessageBoxTexts = new List<string>();

		public int Pending
		{
			get { return m_answers.Count; }
		}

		private static string TextOf(Control control)
		{
			// Mono's message box draws its text itself and keeps it in a field.
			FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			string text = control.Text + (message == null ? "" : "\n" + message.GetValue(control));
			foreach (Control child in control.Controls)
				text += "\n" + TextOf(child);
			return text;
		}

		private void Tick(object sender, EventArgs e)
		{
			if (m_answers.Count == 0)
				return;
			KeyValuePair<Type, Action<Form>> answer = m_answers.Peek();
			foreach (Form form in new List<Form>(Ui.OpenForms())) {
				bool fits = answer.Key == null ? form.GetType().Name == "MessageBoxForm" : answer.Key.IsInstanceOfType(form);
				if (fits && form.Visible && !m_answered.Contains(form)) {
					m_answered.Add(form);
					m_answers.Dequeue();
					answer.Value(form);
					return;
				}
			}
		}

		public void Dispose()
		{
			m_timer.Stop();
			m_timer.Dispose();
		}
	}

	internal static class Ui
	{
		public static IEnumerable<Form> OpenForms()
		{
			foreach (Form form in Application.OpenForms)
				yield return form;
		}

		public static string History(IMForm chat)
		{
			return Sandbox.Get<Control>(chat, "history").Text;
		}

		/// <summary>Waits for the roster's chat with the contact to show the text, and returns it.</summary>
		public static IMForm WaitForChat(RosterForm roster, Jid contact, string text)
		{
			contact = new Jid(contact.Bare);
			Assert.True(WaitFor(() => roster.IMForms.ContainsKey(contact) && History(roster.IMForms[contact]).Contains(text)), "no \"" + text + "\" in the chat with " + contact);
			return roster.IMForms[contact];
		}

		/// <summary>
		/// Pumps the test thread's messages until the condition holds or the time is out.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition()) {
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		/// <summary>
		/// Sets an option of an options dialog (by property name) or of another ObjectDisplayForm
		/// (by its key) as the user would type or pick it.
		/// </summary>
		public static void SetOption(Form form, string name, object value)
		{
			Control control = null;
			Type type = value == null ? typeof(string) : value.GetType();
			if (form is OptionsForm) {
				foreach (KeyValuePair<PropertyInfo, Control> option in Sandbox.Get<Dictionary<PropertyInfo, Control>>(form, "m_options")) {
					if (option.Key.Name == name) {
						control = option.Value;
						type = option.Key.PropertyType;
					}
				}
			} else {
				control = Sandbox.Get<Dictionary<string, Control>>(form, "values")[name];
			}
			Assert.True(control != null, "no option " + name);
			Sandbox.Call(typeof(ObjectDisplayForm), "SetControlValue", control, type, value);
		}

		public static void Ok(Form form)
		{
			form.DialogResult = DialogResult.OK;
		}

		public static void Cancel(Form form)
		{
			form.DialogResult = DialogResult.Cancel;
		}
	}
}
