using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Globalization;

namespace CalvaVan.Serialization
{
	/// <summary>
	/// Writes a settings root element whose property children carry a name attribute and either a
	/// value attribute or nested property elements.
	/// </summary>
	public class SimpleSerializer
	{
		# region Core methods
		/// <summary>
		/// Loads a setting object from a given fileName.
		/// </summary>
		/// <param name="obj">The settings object which should be loaded. All public properties need to get and set. 
		/// Recursive loading of objects is not supported.</param>
		/// <param name="fileName">The fileName of the XML file from which settings are loaded</param>
		/// <param name="ignoreErrors">If false an exception will be triggered when a property is missing.</param>
		public static void Load(object obj, string fileName, bool ignoreErrors)
		{
			// A missing file throws from the FileStream constructor. That exception is not wrapped
			// as invalid XML.
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				Load(obj, fs, ignoreErrors);
			}
		}

		/// <summary>
		/// Loads a setting object from a given stream.
		/// </summary>
		/// <param name="obj">The settings object which should be loaded. All public properties need to get and set. 
		/// Recursive loading of objects is not supported.</param>
		/// <param name="stream">The stream from which settings are loaded</param>
		/// <param name="ignoreErrors">If false an exception will be triggered when a property is missing.</param>
		public static void Load(object obj, Stream stream, bool ignoreErrors)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, external entities and DTD references in the file are not
				// fetched.
				doc.XmlResolver = null;
				doc.Load(stream);
				// Only a root element named settings is read.
				LoadMembers(obj, doc["settings"], ignoreErrors);
			}
			catch (XmlException ex)
			{
				// Only XML parse errors are wrapped. Value conversion and reflection errors
				// propagate unchanged.
				throw new InvalidOperationException("Invalid XML in settings file.", ex);
			}
		}

		/// <summary>
		/// Saves the settings.
		/// </summary>
		/// <param name="fileName">The name of the file to write to.</param>
		public static void Save(object obj, string fileName)
		{
			GetSettings(obj).Save(fileName);
		}

		/// <summary>
		/// Saves the settings.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
		public static void Save(object obj, Stream stream)
		{
			GetSettings(obj).Save(stream);
		}

		private static XmlDocument GetSettings(object obj)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

			XmlNode node = doc.AppendChild(doc.CreateElement("settings"));
			SaveMembers(obj, node);

			return doc;
		}

		/// <summary>
		/// Load a property from a node. This can be used to load classes within classes
		/// </summary>
		/// <param name="obj">Object on which to operate</param>
		/// <param name="node">Node from which to load</param>
		/// <param name="ignoreErrors">If false an exception will be triggered when a property is missing.</param>
		public static void Load(object obj, XmlNode node, bool ignoreErrors)
		{
			LoadMembers(obj, node, ignoreErrors);
		}

		/// <summary>
		/// Save a property from a node. This can be used to save classes within classes
		/// </summary>
		/// <param name="obj">Object on which to operate</param>
		/// <param name="rootDocument">The root XmlDocument</param>
		public static XmlNode Save(object obj, XmlDocument rootDocument)
		{
			// The element has no name attribute; the caller must add one before appending it to a
			// parent that is later loaded.
			XmlNode node = rootDocument.CreateElement("setting");
			SaveMembers(obj, node);
			return node;
		}
		#endregion

		#region Serialization/deserialization methods
		/// <summary>
		/// Setters run in the order of the property elements in the file, which matters for setters
		/// that reset or depend on other properties. Child nodes with other names are skipped.
		/// </summary>
		private static void LoadMembers(object settingObject, XmlNode node, bool ignoreErrors)
		{
			Type type = settingObject.GetType();
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.Name == "property")
				{
					string propertyName = child.Attributes["name"].Value;
					// The lookup is case-sensitive and finds public properties only. An entry for
					// a property that no longer exists fails unless ignoreErrors is set.
					PropertyInfo propertyInfo = type.GetProperty(propertyName);
					if (propertyInfo == null)
					{
						if (!ignoreErrors)
						{
							throw new InvalidOperationException("Wrong entry in settings stream: " + child.OuterXml);
						}
					}
					else
					{
						if (propertyInfo.GetCustomAttributes(typeof(DeepSaveAttribute), true).Length != 0)
						{
							if (propertyInfo.PropertyType.IsArray)
							{
								// Each child element becomes one new element object, so the
								// element type needs a parameterless constructor. The property
								// receives a new array.
								Array array = Array.CreateInstance(propertyInfo.PropertyType.GetElementType(), child.ChildNodes.Count);

								for (int i = 0; i < array.Length; i++)
								{
									XmlNode subnode = child.ChildNodes[i];
									object element = Activator.CreateInstance(propertyInfo.PropertyType.GetElementType());
									LoadMembers(element, subnode, ignoreErrors);
									array.SetValue(element, i);
								}

								SetMemberValue(settingObject, propertyInfo, array);
							}
							else
							{
								// The existing instance is filled in place and the setter is not
								// called, so the property must already be non-null.
								object propertyValue = GetMemberValue(settingObject, propertyInfo);
								LoadMembers(propertyValue, child, ignoreErrors);
							}
						}
						else if (ignoreErrors || propertyInfo.GetCustomAttributes(typeof(SavedAttribute), true).Length != 0)
						{
							object memberValue;

							if (propertyInfo.PropertyType.IsArray)
							{
								Array array = Array.CreateInstance(propertyInfo.PropertyType.GetElementType(), child.ChildNodes.Count);

								for (int i = 0; i < array.Length; i++)
								{
									XmlNode item = child.ChildNodes[i];
									object value = item.Attributes["value"] == null ? null : ReadValue(item.Attributes["value"].Value, propertyInfo.PropertyType.GetElementType());
									array.SetValue(value, i);
								}

								memberValue = array;
							}
							else
							{
								// A missing value attribute means the value was null when saved.
								if (child.Attributes["value"] == null)
								{
									memberValue = null;
								}
								else
								{
									memberValue = ReadValue(child.Attributes["value"].Value, propertyInfo.PropertyType);
								}
							}
							SetMemberValue(settingObject, propertyInfo, memberValue);
						}
						else
						{
							// Without ignoreErrors, an existing property that has no Saved or
							// DeepSave attribute is rejected.
							throw new InvalidOperationException("Wrong entry in settings stream: " + child.OuterXml);
						}
					}
				}
			}
		}

		private static void SaveMembers(object settingObject, XmlNode node)
		{
			// The node may be the document itself, which has no owner document.
			XmlDocument doc = node.OwnerDocument ?? (XmlDocument)node;

			Type type = settingObject.GetType();

			// Special handling for array root elements
			if (type.IsArray)
			{
				Array array = (Array)settingObject;
				for (int i = 0; i < array.Length; i++)
				{
					XmlNode subnode = doc.CreateElement("property");
					SaveMember(array.GetValue(i), SaveKind.Deep, subnode);
					node.AppendChild(subnode);
				}

				return;
			}

			// GetProperties does not guarantee an order. Loading replays whatever order the file
			// ends up with.
			PropertyInfo[] properties = type.GetProperties();

			// Loop through each property to see if it should and can be saved
			foreach (PropertyInfo propertyInfo in properties)
			{
				XmlNode subNode = doc.CreateElement("property");
				XmlAttribute nameAttribute = doc.CreateAttribute("name");
				nameAttribute.Value = propertyInfo.Name;
				subNode.Attributes.Append(nameAttribute);

				// Properties without a Saved or DeepSave attribute are never read, so they need no
				// getter.
				if (SaveMember(settingObject, propertyInfo, subNode))
				{
					node.AppendChild(subNode);
				}
			}
		}

		private static bool SaveMember(object settingObject, PropertyInfo propertyInfo, XmlNode node)
		{
			SaveKind kind;

			if (propertyInfo == null)
			{
				kind = SaveKind.Simple;
			}
			else if (propertyInfo.GetCustomAttributes(typeof(DeepSaveAttribute), true).Length != 0)
			{
				kind = SaveKind.Deep;
			}
			else if (propertyInfo.GetCustomAttributes(typeof(SavedAttribute), true).Length != 0)
			{
				if (propertyInfo.PropertyType.IsArray)
				{
					kind = SaveKind.Array;
				}
				else
				{
					kind = SaveKind.Simple;
				}
			}
			else
			{
				return false;
			}

			object propertyValue = propertyInfo == null ? settingObject : GetMemberValue(settingObject, propertyInfo);
			return SaveMember(propertyValue, kind, node);
		}

		private static bool SaveMember(object propertyValue, SaveKind kind, XmlNode node)
		{
			XmlDocument doc = node.OwnerDocument ?? (XmlDocument)node; // Document could be the root node itself

			switch (kind)
			{
				case SaveKind.Deep:
					// A deep-saved value must be non-null, because SaveMembers calls GetType on
					// it.
					SaveMembers(propertyValue, node);
					return true;

				case SaveKind.Simple:
					// A null value is written with no value attribute, and loading then passes
					// null to the setter.
					if (propertyValue != null)
					{
						XmlAttribute valueAttribute = doc.CreateAttribute("value");
						valueAttribute.Value = WriteValue(propertyValue);
						node.Attributes.Append(valueAttribute);
					}
					return true;

				case SaveKind.Array:
					Array array = (Array)propertyValue;
					// A null array is not saved, so loading leaves the property as it is.
					if (array == null)
						return false;
					foreach (object item in array)
					{
						XmlNode subnode = doc.CreateElement("property");
						SaveMember(item, SaveKind.Simple, subnode);
						node.AppendChild(subnode);
					}
					return true;

				default:
					return false;
			}
		}

		private static object ReadValue(string value, Type type)
		{
			if (type.IsEnum)
			{
				return EnumFromString(type, value);
			}

			if (type.IsArray)
			{
				// Array text is space-separated with backslash escapes. WriteValue rejects arrays,
				// so this path only reads.
				string[] valueStrings = SplitUnescape(value);
				Array valueArray = Array.CreateInstance(type.GetElementType(), valueStrings.Length);

				for (int i = 0; i < valueStrings.Length; i++)
				{
					valueArray.SetValue(ReadValue(valueStrings[i], type.GetElementType()), i);
				}

				return valueArray;
			}

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// A nullable value that was null is saved with no value attribute. The literal
				// "null" is accepted here as well.
				if (value == "null")
				{
					return null;
				}
				else
				{
					return ReadValue(value, type.GetGenericArguments()[0]);
				}
			}

			// Guid is not IConvertible, so Convert.ChangeType cannot produce it.
			if (type == typeof(Guid))
			{
				return new Guid(value);
			}

			// The invariant culture keeps numbers and dates independent of the user's locale; for
			// example, 1.5 is always "1.5".
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		private static object EnumFromString(Type type, string value)
		{
			// Enums should always be strings, but if someone supplies an integer it gets accepted
			if (value.StartsWith("-"))
			{
				// Converting to the underlying type first rejects numbers that do not fit it, for
				// example "-1" for an enum backed by byte.
				object converted = Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture);
				return Enum.Parse(type, converted.ToString(), false);
			}
			else
			{
				// Parsing is case-sensitive, and an unknown name throws ArgumentException.
				return Enum.Parse(type, value, false);
			}
		}

		private static string WriteValue(object value)
		{
			Debug.Assert(value != null);

			Type type = value.GetType();
			if (type.IsEnum)
				return EnumToString(value);
			if (type.IsArray)
				throw new ArgumentException("Value shouldn't be an array.", "value");
			// This uses the default hyphenated form, which the Guid string constructor reads back.
			if (type == typeof(Guid))
				return ((Guid)value).ToString();
			// This uses the same invariant culture as ReadValue so the values round-trip.
			return (string)Convert.ChangeType(value, typeof(String), CultureInfo.InvariantCulture);
		}

		private static string EnumToString(object value)
		{
			// Negative values are stored as integers, all others by name, whatever the underlying type.
			long intValue = Convert.ToInt64(value);
			// For example, a defined value 3 is written by its name, while -1 is written as "-1".
			// A value above long.MaxValue throws in the conversion above.
			if (intValue >= 0)
			{
				return value.ToString();
			}
			else
			{
				return intValue.ToString();
			}
		}

		/// <summary>
		/// Spaces separate items and a backslash takes the next character literally. For example,
		/// "a\ b c" gives ["a b", "c"], "a  b" gives ["a", "", "b"], and "" gives an empty array.
		/// </summary>
		private static string[] SplitUnescape(string s)
		{
			List<string> result = new List<string>();

			for (int i = 0; i < s.Length; i++)
			{
				StringBuilder item = new StringBuilder();
				for (; i < s.Length; i++)
				{
					if (s[i] == '\\')
					{
						item.Append(s[++i]);
					}
					else if (s[i] == ' ')
					{
						result.Add(item.ToString());
						item = new StringBuilder();
					}
					else
					{
						item.Append(s[i]);
					}
				}
				result.Add(item.ToString());
			}

			return result.ToArray();
		}
		#endregion

		#region Reflection-Helper methods
		private static object GetMemberValue(object obj, PropertyInfo propertyInfo)
		{
			// The empty index list means only non-indexed properties are supported.
			return propertyInfo.GetValue(obj, new object[0]);
		}

		private static void SetMemberValue(object obj, PropertyInfo propertyInfo, object value)
		{
			propertyInfo.SetValue(obj, value, new object[0]);
		}
		#endregion
		#region Saving related types

		/// <summary>
		/// Deep writes nested properties, Simple writes a value attribute, and Array writes one
		/// child per element.
		/// </summary>
		private enum SaveKind
		{
			Deep,
			Simple,
			Array
		}

		/// <summary>
		/// A property annotated with this attribute is serialized to the settings file.
		/// </summary>
		[AttributeUsage(AttributeTargets.Property)]
		public class SavedAttribute : Attribute { }

		/// <summary>
		/// A property annotated with this attribute is deep serialized to the settings file. Traverses into child members.
		/// </summary>
		[AttributeUsage(AttributeTargets.Property)]
		public class DeepSaveAttribute : Attribute { }

		#endregion
	}
}
