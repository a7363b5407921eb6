using System.Text.Json;

namespace Companion.Launcher.Core;

public enum OptionKind { Boolean, Integer, Choice, Text, Path }

/// <summary>One selectable value of a Choice option and the label shown for it.</summary>
public sealed record ChoiceItem(string Value, string Label);

/// <summary>A setting the launcher shows on the page named by Section.</summary>
public sealed record OptionDefinition(string Id, string Section, string Label, OptionKind Kind, JsonElement DefaultValue,
    string? Help = null, int? Minimum = null, int? Maximum = null, IReadOnlyList<ChoiceItem>? Choices = null);

/// <summary>Turns plain values into the JSON elements that settings hold.</summary>
public static class OptionValue
{
    public static JsonElement From(string value) => JsonSerializer.SerializeToElement(value);

    public static JsonElement From(bool value) => JsonSerializer.SerializeToElement(value);

    public static JsonElement From(int value) => JsonSerializer.SerializeToElement(value);
}

/// <summary>Checks settings values against the options a game declares.</summary>
public static class OptionValidation
{
    /// <summary>Returns null when the value suits the option, else one message naming it.</summary>
    public static string? ValidateValue(OptionDefinition option, JsonElement value)
    {
        switch (option.Kind)
        {
            case OptionKind.Boolean:
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : option.Label + " must be true or false.";
            case OptionKind.Integer:
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number)) return option.Label + " must be a whole number.";
                if (number < (option.Minimum ?? int.MinValue) || number > (option.Maximum ?? int.MaxValue))
                    return $"{option.Label} must be between {option.Minimum ?? int.MinValue} and {option.Maximum ?? int.MaxValue}.";
                return null;
            case OptionKind.Choice:
                return value.ValueKind == JsonValueKind.String && (option.Choices ?? []).Any(choice => choice.Value == value.GetString())
                    ? null
                    : option.Label + " must be one of its listed choices.";
            default:
                return value.ValueKind == JsonValueKind.String ? null : option.Label + " must be text.";
        }
    }

    /// <summary>Every missing option, refused value and undeclared key, one message each.</summary>
    public static IReadOnlyList<string> Validate(GameDefinition game, IReadOnlyDictionary<string, JsonElement> values)
    {
        var errors = new List<string>();
        foreach (OptionDefinition option in game.Options)
        {
            if (!values.TryGetValue(option.Id, out JsonElement value)) errors.Add(option.Label + " is missing.");
            else if (ValidateValue(option, value) is { } error) errors.Add(error);
        }
        errors.AddRange(values.Keys.Where(key => game.Options.All(option => option.Id != key)).Select(key => "Unknown setting " + key + "."));
        return errors;
    }
}
