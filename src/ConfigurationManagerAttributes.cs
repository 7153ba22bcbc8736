#nullable enable

namespace OneMapToRuleThemAll;

///<summary>Handles configuration manager attributes for onemaptorulethemall.</summary>
public sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// The fields are nullable, so a setting left unset can be told apart from an explicit false or
    /// zero.
    /// </summary>
    public ConfigurationManagerAttributes() {}

	/// <summary>
	///		If true, the setting is shown but cannot be edited.<br/>
	/// </summary>
	public bool? ReadOnly;

	/// <summary>
	///		If false, the setting is hidden from the Configuration Manager.<br/>
	/// </summary>
	public bool? Browsable;

	/// <summary>
	///		Specifies the order the setting appears in within its section. Numbers do not need to be sequential.<br/>
	/// </summary>
	public int? Order;
}
