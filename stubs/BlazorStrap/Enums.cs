// Stand-in for BlazorStrap: the enums, class-name constants and namespaces the program names.
// Enum names are those the program's code uses; where it uses two spellings of one step
// (Padding.P1 / Padding.Small, Padding.Four / Padding.P4 ...) both are here with the same value.
namespace BlazorStrap
{
    // Bootstrap spacing steps 0-5; the value is the number in the class (pb-3, px-5 ...).
    public enum Padding { Zero = 0, P1 = 1, Small = 1, Row1 = 1, Two = 2, Row2 = 2, Three = 3, Standard = 3, MD = 3, Four = 4, P4 = 4, Row4 = 4, Five = 5, XLarge = 5 }

    public enum Margins { Auto = -1, Zero = 0, M1 = 1, Small = 1, Three = 3 }

    public enum Size { ExtraSmall, Small, Medium, Large, ExtraLarge }

    public enum Align { Center, Middle, End }

    public enum Justify { Start }

    public enum BSColor { Primary, Secondary, Warning, Light, Danger }

    public enum InputType { Text, Number, Password, Url, Select }

    public enum Placement { BottomStart }

    /// <summary>Bootstrap class names.</summary>
    public static class BS
    {
        public const string Form_Check = "form-check";
        public const string Form_Check_Inline = "form-check-inline";
        public const string Form_Switch = "form-switch";
        public const string Input_Group = "input-group";
        public const string Input_Group_Sm = "input-group-sm";
        public const string Input_Group_Text = "input-group-text";
        public const string Ps_3 = "ps-3";
    }
}

// Named by a using in the program; nothing from it is called.
namespace BlazorStrap.Extensions.System
{
    public static class SystemExtensions { }
}
