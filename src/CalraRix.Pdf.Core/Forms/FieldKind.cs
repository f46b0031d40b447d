/*
 * Names the high-level kinds a form field can be classed as, Unknown included.
 */
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Forms;

/// <summary>A high-level form-field kind.</summary>
public enum FieldKind
{
    Text,
    CheckBox,
    RadioButton,
    PushButton,
    ComboBox,
    ListBox,
    Signature,
    Unknown
}
