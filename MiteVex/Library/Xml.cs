/*
 * Saves and loads objects, string-keyed dictionaries and one- and two-dimensional arrays as XML
 * files through XmlSerializer. Dictionaries are flattened into a list of key/value structs on
 * write and rebuilt entry by entry on read, because XmlSerializer cannot handle dictionary types
 * itself. WriteXml reuses one cached serializer across calls, while the other methods build a new
 * serializer each time. Failures surface differently: WriteXml rethrows, ReadXml logs and returns
 * false, and the array methods show a message box and return false.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

namespace MiteVex.Library
{
	public class Xml
	{
		/// <summary>
		/// The pair is serialized under this fixed type name whatever K and V are.
		/// </summary>
		[XmlType(TypeName = "Serial_Boardmap_Info")]
		public struct KeyValuePairSerializable<K, V>
		{
			/// <summary>
			/// Chaining to this() gives the struct's auto-properties a definite value before the
			/// constructor assigns them.
			/// </summary>
			public KeyValuePairSerializable(K k, V v) : this() {
				this.Key = k;
				this.Value = v;
			}

			public K Key { get; set; }
			public V Value { get; set; }
		}

		/// <summary>
		/// Static cache used only by WriteXml and shared by all its callers; it is rebuilt whenever
		/// T differs from lastWriteType, so alternating between two types rebuilds it on every
		/// call.
		/// </summary>
		private static XmlSerializer ser = null;
		private static Type lastWriteType = null;

		public static void ReadXmlDictionary<T>(out Dictionary<string, T> dict, string filePath)
		{
			XmlSerializer ser = XmlSerializer.FromTypes(new[] { typeof(List<KeyValuePairSerializable<string, T>>) })[0];

			// A missing file is not an error: the caller gets an empty dictionary. Parse and I/O
			// errors are not caught and reach the caller.
			if (!File.Exists(filePath)) {
				dict = new Dictionary<string, T>();
				return;
			}
			StreamReader sr = new StreamReader(filePath);
			List<KeyValuePairSerializable<string, T>> tList = (List<KeyValuePairSerializable<string, T>>)ser.Deserialize(sr); sr.Close();
			dict = new Dictionary<string, T>();
			// Add throws if the file holds the same key twice.
			foreach (KeyValuePairSerializable<string, T> kv in tList) {
				dict.Add(kv.Key, kv.Value);
			}
		}

		public static void WriteDictionaryToXml<T>(Dictionary<string, T> dict, string filePath)
		{
			List<KeyValuePairSerializable<string, T>> tList = new List<KeyValuePairSerializable<string, T>>();
			foreach (var kv in dict) {
				tList.Add(new KeyValuePairSerializable<string, T>(kv.Key, kv.Value));
			}
			var ser = new XmlSerializer(typeof(List<KeyValuePairSerializable<string, T>>));
			using (var stream = File.Create(filePath)) {
				ser.Serialize(stream, tList);
				stream.Close();
			}
		}

		public static bool WriteXml<T>(T objectToWrite, string filePath)
		{
			Stream stream = null;
			try {
				stream = File.Create(filePath);
				if (ser == null || typeof(T) != lastWriteType) {
					lastWriteType = typeof(T);
					ser = XmlSerializer.FromTypes(new[] { typeof(T) })[0];
				}
				ser.Serialize(stream, objectToWrite);
				stream.Close();
				return true;
			}
			catch (Exception ex) {
				try {
					stream.Close();
				}
				catch { }
				// WriteXml therefore returns true or throws; it never returns false.
				throw ex;
			}
		}

		public static bool ReadXml<T>(out T newObject, string fileName)  // reads the XML file with filename "fileName" into the object "newObject"
		{
			StreamReader reader = null;
			try {
				Program.AppendDiagnosticLogTextTimestamp("Reading XML file \"" + fileName + "\"\n");
				// Unlike ReadXmlDictionary, a missing file yields default(T) and false rather than
				// an empty result.
				if (!File.Exists(fileName)) {
					newObject = default(T);
					return false;
				}
				reader = new StreamReader(fileName);
				XmlSerializer ser = XmlSerializer.FromTypes(new[] { typeof(T) })[0];
				newObject = (T)ser.Deserialize(reader);
				reader.Close();
				return true;
			}
			catch (Exception ex) {
				Program.AppendDiagnosticLogTextTimestamp("Error \"" + ex.Message + "\" encountered while attempting to load XML file \"" + fileName + "\". File may be missing, modified, or from an earlier version of this program.\r\n ... Inner exception for above error is \"" + ex.InnerException?.ToString());

				newObject = default(T);
				try {
					reader.Close();
				}
				catch { }  // if something went awry, at least try to close the file if it's still open.
				return false;
			}
		}

		public static bool WriteXmlArray<T>(T[] arrayToWrite1D, string folder, string fileName)  // writes the 1D array to the XML file with filename "fileName"
		{
			string originalDirectory = Directory.GetCurrentDirectory();
			try {
				// The current directory is switched so the relative fileName is created inside
				// folder, then restored straight after the create so serialization runs with the
				// original directory; the catch restores it as well. The current directory is
				// process-wide for as long as it is switched.
				Directory.SetCurrentDirectory(folder);
				Stream stream = File.Create(fileName);
				Directory.SetCurrentDirectory(originalDirectory);
				XmlSerializer ser = new XmlSerializer(typeof(T[]));
				ser.Serialize(stream, arrayToWrite1D);
				stream.Close();
				return true;
			}
			catch (Exception ex) {
				Directory.SetCurrentDirectory(originalDirectory);
				MessageBox.Show("Error " + ex.Message + " writing 1D array to XML file " + fileName);
				return false;
			}
		}

		/// <summary>
		/// fileName resolves against the current directory, unlike the writer's folder argument; on
		/// any failure the user sees a message box and newArray1D is null.
		/// </summary>
		public static bool ReadXmlArray<T>(out T[] newArray1D, string fileName)  // reads the XML file with filename "fileName" into the 1D array "newArray1D"
		{
			try {
				StreamReader reader = new StreamReader(fileName);
				XmlSerializer ser = new XmlSerializer(typeof(T[]));
				newArray1D = (T[])ser.Deserialize(reader);
				reader.Close();
				return true;
			}
			catch (Exception ex) {
				MessageBox.Show("Error " + ex.Message + " wreading 1D array from XML file " + fileName);
				newArray1D = null;
				return false;
			}
		}

		/// <summary>
		/// Uses the same directory switch as WriteXmlArray, for jagged arrays.
		/// </summary>
		public static bool WriteXmlArray2D<T>(T[][] arrayToWrite2D, string folder, string fileName)  // writes the 2D array to the XML file with filename "fileName"
		{
			string originalDirectory = Directory.GetCurrentDirectory();
			try {
				Directory.SetCurrentDirectory(folder);
				Stream stream = File.Create(fileName);
				Directory.SetCurrentDirectory(originalDirectory);
				XmlSerializer ser = new XmlSerializer(typeof(T[][]));
				ser.Serialize(stream, arrayToWrite2D);
				stream.Close();
				return true;
			}
			catch (Exception ex) {
				Directory.SetCurrentDirectory(originalDirectory);
				MessageBox.Show("Error " + ex.Message + " writing 2D array to XML file " + fileName);
				return false;
			}
		}

		public static bool ReadXmlArray2D<T>(out T[][] newArray2D, string fileName)  // reads the XML file with filename "fileName" into the 2D array "newArray2D"
		{
			try {
				StreamReader reader = new StreamReader(fileName);
				XmlSerializer ser = new XmlSerializer(typeof(T[][]));
				newArray2D = (T[][])ser.Deserialize(reader);
				reader.Close();
				return true;
			}
			catch (Exception ex) {
				MessageBox.Show("Error " + ex.Message + " reading 2D array from XML file " + fileName);
				newArray2D = null;
				return false;
			}
		}
	}
}
