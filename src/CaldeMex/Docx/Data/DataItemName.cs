using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CaldeMex.Docx.Data
{
	/// <summary>
	/// A container for an identifier inside of a document data source.  This data
	/// structure contains information about the 'type' of data that should be pulled into
	/// a document and the name of that data.  By default, the name is an empty string.
	/// In addition, this class contains methods that enable user controls to properly
	/// manipulate the structure data.
	/// </summary>
	[Serializable]
	public class DataItemName
	{
		// This is the default regex that will parse the name of a
		// DataItemName, and split it into four fields.

		private static Regex cacheRegex = DocumentDataSource.cachedRegex;

		/// <summary>
		/// The field that ProcessDocument fills with the local time.
		/// </summary>
		public static readonly DataItemName CurrentDate = "CurrentDate";

		/// <summary>
		/// Never exposed as null: both accessors turn null into an empty string.
		/// </summary>
		private string _namespace;

		public DataItemName()
		{
			MemberCalls = new List<string>();
		}

		/// <summary>
		/// Clones this <code>DataItemName</code> object.
		/// </summary>
		internal DataItemName Clone()
		{
			// Shallow copy: the clone shares the same MemberCalls list.
			return (DataItemName)MemberwiseClone();
		}
		/// <summary>
		/// Determines whether the specified <code>Object</code> is equal to
		/// the current <code>DataItemName</code> object.
		/// </summary>
		/// <param name="obj">The <code>Object</code> to compare with
		/// the current <code>DataItemName</code> object.</param>
		/// <returns>true if the specified <code>Object</code> is equal to
		/// the current <code>DataItemName</code>; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			// Only Name and Namespace take part in equality, so names differing in Type, Format or
			// member calls are equal keys.
			if(obj == null || obj.GetType() != GetType())
				return false;
			else if((obj as DataItemName).Name == Name &&
				(obj as DataItemName).Namespace == (Namespace ?? String.Empty))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Generates a hash code for the current <code>DataItemName</code>.
		/// </summary>
		/// <returns>A hash code for the <code>DataItemName</code> as
		/// an integer.</returns>
		public override int GetHashCode()
		{
			// Uses the same two fields as Equals, so equal names hash alike.
			return (Name ?? String.Empty).GetHashCode() * 3 +
				(Namespace ?? string.Empty).GetHashCode() * 5;
		}
		/// <summary>
		/// Parses the first <code>DataItemName</code> object that can be found in the
		/// string, wrapping it in tokens if needed.
		/// </summary>
		/// <param name="str">A string containing a description of a
		/// <code>DataItemName</code> object.</param>
		/// <returns>A <code>DataItemName</code> object representing the string
		/// passed in as <paramref name="str"/>.</returns>
		[DebuggerStepThrough]
		public static implicit operator DataItemName(string str)
		{
			// Bare names are wrapped in the default braces so the default regex can match them.
			if(!str.StartsWith("{"))
				return Parse("{" + str + "}");
			else
				return Parse(str);
		}
		/// <summary>
		/// This is a static method that parses a name attached
		/// within a document of the structure
		/// {name} or {FORM:name}.
		/// </summary>
		/// <param name="name">A string to parse.</param>
		/// <returns>A single, static, <code>DataItemName</code> object.</returns>
		[DebuggerStepThrough]
		public static DataItemName Parse(string name)
		{
			// Throws when the text holds no tag, because the match array is then empty.
			return ParseLine(name)[0];
		}

		[DebuggerStepThrough]
		internal static DataItemName ParseFirst(string text, DocumentDataSource source)
		{
			return ParseMatches(text, source)[0];
		}
		/// <summary>
		/// This is a static method to parse a name attached within a
		/// document of the structure {name} or {FORM:name}.
		/// </summary>
		/// <param name="line">A string to parse.</param>
		/// <returns>An array of <code>DataItemName</code> objects.</returns>
		[DebuggerStepThrough]
		public static DataItemName[] ParseLine(string line)
		{
			// A fresh data source supplies the default "{" and "}" regex.
			return ParseMatches(line, new DocumentDataSource());
		}
		
		[DebuggerStepThrough]
		internal static DataItemName[] ParseMatches(
			string text, DocumentDataSource source)
		{
			// Use a DocumentDataSource because it has the
			// easiest way to manage the regex.
			MatchCollection matches =
				source.CurrentRegex.Matches(text);
			var names = new List<DataItemName>();
			DataItemName name;
			foreach(Match match in matches)
			{
				name = new DataItemName();
				// Name, Namespace and Type are upper-cased so lookups ignore case; Format keeps
				// its case because format strings are case-sensitive.
				name.Name = match.Groups["Name"].Value.ToUpper();
				name.Namespace = match.Groups["Namespace"].Value.ToUpper();
				name.Type = match.Groups["Type"].Value.ToUpper();
				name.Format = match.Groups["Format"].Value;
				// Member calls are the "]"-separated segments, e.g. "]0]TITLE" gives ["0",
				// "TITLE"].
				name.MemberCalls = match.Groups["Calls"].Value.Split(
					new[] { "]"}, StringSplitOptions.
					RemoveEmptyEntries).ToList();
				names.Add(name);
			}
			return names.ToArray();
		}
		/// <summary>
		/// Produces Type:Namespace.Name]call…-&gt;Format, the same shape the regex parses.
		/// </summary>
		[DebuggerStepThrough]
		public override string ToString()
		{
			var builder = new StringBuilder();
			if(!string.IsNullOrEmpty(Type))
				builder.Append(Type + ":");
			if(!string.IsNullOrEmpty(Namespace))
				builder.Append(Namespace + ".");
			builder.Append(Name);

			foreach(var call in MemberCalls)
			{
				builder.Append("]" + call);
			}

			if(!string.IsNullOrEmpty(Format))
				builder.Append("->" + Format);
			return builder.ToString();
		}
		[DebuggerStepThrough]
		public string ToString(bool includeMarkup, DocumentDataSource dds)
		{
			// Wraps the text in the data source's own tokens so it matches the tag as written in
			// the document.
			if(includeMarkup)
				return string.Format("{1}{0}{2}",
					ToString(), dds.StartingToken, dds.EndingToken);
			else
				return ToString();
		}

		public string ToStringWithoutFormat()
		{
			var builder = new StringBuilder();
			if(!string.IsNullOrEmpty(Type))
				builder.Append(Type + ":");
			if(!string.IsNullOrEmpty(Namespace))
				builder.Append(Namespace + ".");
			builder.Append(Name);

			return builder.ToString();
		}
		/// <summary>
		/// This is a list of member fields being called to access information
		/// in a "By", "Reference" data item type of call.
		/// </summary>
		public List<string> MemberCalls
		{
			get;
			set;
		}
		public string Format
		{
			get;
			set;
		}
		public string Name
		{
			[DebuggerStepThrough]
			get;
			[DebuggerStepThrough]
			set;
		}
		public string Namespace
		{
			get
			{
				return _namespace ?? string.Empty;
			}
			set
			{
				_namespace = value ?? string.Empty;
			}
		}
		public string Type
		{
			get;
			set;
		}
	}
}
