// Stand-in for BlazorStrap: form inputs bound through Value/ValueChanged. A text, number, password
// or url input, a select, a radio and a checkbox; the entered text is converted to the bound type
// (string, int, double, bool, enum) and an onchange handler the page adds runs after the new value
// is set.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorStrap
{
    public abstract class BSInputBase<TValue> : BSComponentBase
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        /// <summary>
        /// Accepted but never read here, so no edit-form field is tied to the input and no
        /// validation runs on it; the library's inputs use it to find the field they validate.
        /// </summary>
        [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
        [Parameter] public Size? Size { get; set; }
        [Parameter] public bool IsDisabled { get; set; }

        protected async Task Changed(TValue value, ChangeEventArgs e)
        {
            Value = value;
            await ValueChanged.InvokeAsync(value);
            if (Attributes != null && Attributes.TryGetValue("onchange", out var handler) && handler is EventCallback<ChangeEventArgs> onchange)
            {
                await onchange.InvokeAsync(e);
            }
        }

        /// <summary>Opens the input element; its own value and change handler come after the page's attributes.</summary>
        protected void OpenInput(RenderTreeBuilder builder, string element, string type, params string[] own)
        {
            Open(builder, element, own);
            builder.AddAttribute(3, "type", type);
            if (IsDisabled)
            {
                builder.AddAttribute(4, "disabled", true);
            }
        }
    }

    public class BSInput<TValue> : BSInputBase<TValue>
    {
        [Parameter] public InputType InputType { get; set; }
        // "-1" marks the value invalid.
        [Parameter] public string ValidationState { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            bool select = InputType == InputType.Select;
            OpenInput(builder, select ? "select" : "input", select ? null : InputType.ToString().ToLowerInvariant(),
                select ? "form-select" : "form-control", SizeSuffix(Size, select ? "form-select" : "form-control"), ValidationState == "-1" ? "is-invalid" : null);
            builder.AddAttribute(5, "value", BindConverter.FormatValue(Value, CultureInfo.InvariantCulture));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                BindConverter.TryConvertTo<TValue>(e.Value?.ToString(), CultureInfo.InvariantCulture, out var value) ? Changed(value, e) : Task.CompletedTask));
        }
    }

    public class BSInputRadio<TValue> : BSInputBase<TValue>
    {
        [Parameter] public TValue CheckedValue { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            OpenInput(builder, "input", "radio", "form-check-input");
            builder.AddAttribute(5, "checked", EqualityComparer<TValue>.Default.Equals(Value, CheckedValue));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Changed(CheckedValue, e)));
        }
    }

    public class BSInputCheckbox<TValue> : BSInputBase<TValue>
    {
        [Parameter] public TValue CheckedValue { get; set; }
        [Parameter] public TValue UnCheckedValue { get; set; }

        protected override void Render(RenderTreeBuilder builder)
        {
            OpenInput(builder, "input", "checkbox", "form-check-input");
            builder.AddAttribute(5, "checked", EqualityComparer<TValue>.Default.Equals(Value, CheckedValue));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                Changed(bool.TryParse(e.Value?.ToString(), out var on) && on ? CheckedValue : UnCheckedValue, e)));
        }
    }
}
