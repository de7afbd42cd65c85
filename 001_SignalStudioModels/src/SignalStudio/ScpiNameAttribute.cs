/*
 * Attribute placed on fields to attach a SCPI name string, stored in Text.
 */
using System;

namespace SignalStudio
{
	[System.Reflection.Obfuscation(Exclude = true)]
	[AttributeUsage(AttributeTargets.Field)]
	public class ScpiNameAttribute : Attribute
	{
		public string Text
		{
			get;
			set;
		}

		public ScpiNameAttribute(string text)
		{
			Text = text;
		}
	}
}
