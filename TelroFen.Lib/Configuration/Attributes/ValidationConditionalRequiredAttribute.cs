/*
 * DataAnnotations validators for Wi-Fi and password settings. The conditional attributes cast
 * ValidationContext.ObjectInstance to a specific options class, so they only work on properties of
 * that class, and they read its enabling flags to decide whether the value is checked at all.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Configuration.Attributes;

public class ValidationPasswordAttribute : ValidationAttribute
{

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {

        var val = value?.ToString() ?? "";

        // Accepts 8 to 128 characters inclusive; null counts as an empty string and fails.
        if (val.Length < 8 || val.Length > 128)
            return new ValidationResult($"{validationContext.MemberName} not valid");

        // Needs a lower-case and an upper-case letter plus a digit or a listed symbol. For
        // example, "Abcdefgh" fails and "Abcdefg1" passes.
        if (!ContainsLower(val) || !ContainsUpper(val) || (!ContainsNumber(val) && !ContainsSymbol(val)))
            return new ValidationResult($"{validationContext.MemberName} not valid");

        return ValidationResult.Success!;
    }


    private static bool ContainsLower(string password) => System.Text.RegularExpressions.Regex.IsMatch(password, "(.*[a-z].*)");
    private static bool ContainsUpper(string password) => System.Text.RegularExpressions.Regex.IsMatch(password, "(.*[A-Z].*)");
    private static bool ContainsNumber(string password) => System.Text.RegularExpressions.Regex.IsMatch(password, "(.*[0-9].*)");
    /// <summary>
    /// Only these listed punctuation characters count as symbols.
    /// </summary>
    private static bool ContainsSymbol(string password) => System.Text.RegularExpressions.Regex.IsMatch(password, "(.*[-+_!@#$%^&*.,?].*)");
}

public class ValidationWifiBACNetIPEnabledConditionalRequiredAttribute : ValidationAttribute
{

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        // Only when Enabled is set must the value be non-empty and parse as an int.
        if (((UploaderConfiguration.WifiOptions.WifiBACNetIPOptions)validationContext.ObjectInstance).Enabled && 
            (value == null || string.IsNullOrEmpty(value.ToString() ?? "") || !int.TryParse(value.ToString(), out _)))
            return new ValidationResult($"{validationContext.MemberName} is not valid");
        return ValidationResult.Success!;
    }

}

/// <summary>
/// type selects the check by its simple name; names other than Int32 and IPAddress always fail.
/// </summary>
public class ValidationWifiBACNetIPFDREnabledConditionalRequiredAttribute(Type type) : ValidationAttribute
{

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var obj = (UploaderConfiguration.WifiOptions.WifiBACNetIPOptions)validationContext.ObjectInstance;
        
        // The value is checked only when both Enabled and FDREnabled are set.
        if (!obj.Enabled || !obj.FDREnabled) 
            return ValidationResult.Success!;

        if (value != null && !string.IsNullOrEmpty(value.ToString()))
        {
            
            switch (type.Name)
            {
                case "Int32":
                    if (int.TryParse(value.ToString(), out _))
                        return ValidationResult.Success!;    
                    break;
                case "IPAddress":
                    // The address must parse and must not satisfy IsZero.
                    if (IPAddress.TryParse(value?.ToString() ?? string.Empty, out var ip) && !ip.IsZero())
                        return ValidationResult.Success!;
                    break;
            }
        }

        return new ValidationResult($"{validationContext.MemberName} is not valid");
    }

}


public class ValidationWifiDateTimeEnabledConditionalRequiredAttribute : ValidationAttribute
{

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        var obj = (UploaderConfiguration.WifiOptions.WifiDateTimeOptions)validationContext.ObjectInstance;
        // With NTP enabled, an empty value is required-field failure; with NTP disabled, anything
        // passes.
        if (obj.NTPEnabled && string.IsNullOrEmpty(value?.ToString()))
            return new ValidationResult($"{validationContext.MemberName} is Required");

        // The domain check applies only to the member displayed as "Server". value is non-null
        // here because the empty case returned above.
        if (obj.NTPEnabled && validationContext.DisplayName == "Server")
        {
            if (!value!.ToString()!.IsValidDomain())
                return new ValidationResult($"{validationContext.MemberName} {value} not valid");
        }

        return ValidationResult.Success!;
    }

}

internal class ValidationWifiIPConfigurationConditionalOptionalAttribute : ValidationAttribute
{
    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        var obj = (UploaderConfiguration.WifiOptions.WifiIPConfigurationOptions)validationContext.ObjectInstance;
        if (obj.Type != WifiIPConfigurationType.Static)
            return ValidationResult.Success!;

        var val = value?.ToString() ?? "";

        // Unlike the required variant below, a blank value passes even for a static configuration.
        if (string.IsNullOrWhiteSpace(val)) 
            return ValidationResult.Success!;

        if (val.IsValidIp() && IPAddress.TryParse(val, out var ip) && !ip.IsZero())
            return ValidationResult.Success!;

        return new ValidationResult($"{validationContext.MemberName} ip {value} not valid");
    }
}

public class ValidationWifiIPConfigurationConditionalRequiredAttribute : ValidationAttribute
{

    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        var obj = (UploaderConfiguration.WifiOptions.WifiIPConfigurationOptions)validationContext.ObjectInstance;
        if (obj.Type != WifiIPConfigurationType.Static)
            return ValidationResult.Success!;

        var val = value?.ToString() ?? "";

        // With a static configuration, a blank value fails both checks and is rejected.
        if (val.IsValidIp() && IPAddress.TryParse(val, out var ip) && !ip.IsZero())
            return ValidationResult.Success!;

        return new ValidationResult($"{validationContext.MemberName} ip {value} not valid");
    }

}
