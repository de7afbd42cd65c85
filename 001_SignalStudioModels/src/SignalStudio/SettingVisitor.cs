/*
 * Moves setting values to and from Json.NET tokens through a visitor. SettingVisitor has one
 * Dispatch overload per setting kind, each doing nothing, so a subclass overrides only the kinds
 * it handles. GetValueVisitor writes each handled setting into a JObject under the setting's Name,
 * and SetValueVisitor reads one token back into a setting. Both skip context settings and plain
 * generic settings.
 */
namespace SignalStudio
{
	using Newtonsoft.Json.Linq;

	public class SettingVisitor
	{
		public SettingVisitor()
		{
		}

		public virtual void Dispatch(BoolSetting setting)
		{
		}

		public virtual void Dispatch(DoubleSetting setting)
		{
		}

		public virtual void Dispatch(Int32Setting setting)
		{
		}

		public virtual void Dispatch(Int64Setting setting)
		{
		}

		public virtual void Dispatch(StringSetting setting)
		{
		}

		public virtual void Dispatch(ContextSetting setting)
		{
		}

		public virtual void Dispatch(Setting setting)
		{
		}

		public virtual void Dispatch<T>(Setting<T> setting)
		{
		}

		public virtual void Dispatch<T>(EnumSetting<T> setting) where T : struct
		{
		}
	}

	public class GetValueVisitor : SettingVisitor
	{
		public JObject Target { get; set; }

		public GetValueVisitor(JObject target)
		{
			Target = target;
		}

		public override void Dispatch(BoolSetting setting)
		{
			Target[setting.Name] = (JToken)setting.Value;
		}

		public override void Dispatch(DoubleSetting setting)
		{
			// The value is converted to double before it becomes a token.
			Target[setting.Name] = (JToken)(double)setting.Value;
		}

		public override void Dispatch(Int32Setting setting)
		{
			Target[setting.Name] = (JToken)setting.Value;
		}

		public override void Dispatch(Int64Setting setting)
		{
			Target[setting.Name] = (JToken)setting.Value;
		}

		public override void Dispatch(StringSetting setting)
		{
			Target[setting.Name] = (JToken)setting.Value;
		}

		public override void Dispatch(ContextSetting setting)
		{
		}

		/// <summary>
		/// A non-generic setting is written only when it is an enum, as its ToString text; any
		/// other kind is skipped.
		/// </summary>
		public override void Dispatch(Setting setting)
		{
			if (setting.IsEnum)
			{
				Target[setting.Name] = (JToken)setting.ToString();
			}
		}

		public override void Dispatch<T>(Setting<T> setting)
		{
		}

		public override void Dispatch<T>(EnumSetting<T> setting)
		{
			// Enums are stored as name text rather than a number, and SetValueVisitor parses that
			// text back.
			Target[setting.Name] = (JToken)setting.Value.ToString();
		}
	}

	public class SetValueVisitor : SettingVisitor
	{
		/// <summary>
		/// Holds the single token for one setting rather than a whole object; each Dispatch
		/// converts it directly with Value&lt;T&gt;.
		/// </summary>
		public JToken Target { get; private set; }

		public SetValueVisitor(JToken target)
		{
			Target = target;
		}

		public override void Dispatch(BoolSetting setting)
		{
			setting.Value = Target.Value<bool>();
		}

		public override void Dispatch(DoubleSetting setting)
		{
			ParseNumericSetting<double>(setting);
		}

		public override void Dispatch(Int32Setting setting)
		{
			ParseNumericSetting<int>(setting);
		}

		public override void Dispatch(Int64Setting setting)
		{
			ParseNumericSetting<long>(setting);
		}

		/// <summary>
		/// Shared by the three numeric overloads, which differ only in T.
		/// </summary>
		private void ParseNumericSetting<T>(NumericSetting<T> setting) where T : struct
		{
			setting.Value = Target.Value<T>();
		}

		public override void Dispatch(StringSetting setting)
		{
			setting.Value = Target.Value<string>();
		}

		public override void Dispatch(ContextSetting setting)
		{
		}

		public override void Dispatch(Setting setting)
		{
			if (setting.IsEnum)
			{
				var text = Target.Value<string>();
				setting.Parse(text);
			}
		}

		public override void Dispatch<T>(Setting<T> setting)
		{
		}

		/// <summary>
		/// Enum text is turned back into a value by the setting's own Parse.
		/// </summary>
		public override void Dispatch<T>(EnumSetting<T> setting)
		{
			var text = Target.Value<string>();
			setting.Parse(text);
		}
	}
}
