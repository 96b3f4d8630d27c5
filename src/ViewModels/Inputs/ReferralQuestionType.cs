namespace NorleRex.ViewModels.Inputs;

/// <summary>
/// Numbering starts at 1, so the default value 0 matches no question type.
/// </summary>
public enum ReferralQuestionType
{
    Checkbox =1,
    Text =2,
    Dropdown = 3, // Single Select
    Radio = 4,
    Select =5, // Multi Select
    MultipleCheckbox = 6,
    Number = 7,
    TextArea = 8, // Multi-line
}
