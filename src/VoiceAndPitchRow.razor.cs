/*
 * Renders one BlazorStrap row with a speed slider and a pitch slider, each with a live numeric
 * readout, and a second line of scale labels under them. IsSpeechCloud chooses which values are
 * shown: the double pair Speed and Pitch, or the integer pair SpeedR and PitchR on a 0–200 scale.
 * Each value starts from application settings, or from the parent if it passes the parameter.
 * While a slider is dragged, oninput keeps its readout current, and onchange writes the final
 * value. The blue Normal labels reset the active value, and the public Set* methods and
 * MyStateHasChanged let a holder of a component reference change values and force a re-render.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN
{
    /// <summary>
    /// Renders by hand-written BuildRenderTree calls; the sequence numbers below are fixed
    /// identities used by Blazor's diff and must stay constant and distinct within each builder
    /// when markup is edited.
    /// </summary>
    public class VoiceAndPitchRow : ComponentBase
    {
        #region Props

        /// <summary>
        /// 速度ラベル
        /// </summary>
        [Parameter]
        public string LabelTextSpeed { get; set; }
        /// <summary>
        /// トーンラベル
        /// </summary>
        [Parameter]
        public string LabelTextPitch { get; set; }
        /// <summary>
        /// 標準ラベル
        /// </summary>
        [Parameter]
        public string LabelTextNormal { get; set; }
        /// <summary>
        /// VoiceLowラベル
        /// </summary>
        [Parameter]
        public string LabelTextVoiceLow { get; set; }
        /// <summary>
        /// VoiceHighラベル
        /// </summary>
        [Parameter]
        public string LabelTextVoiceHigh { get; set; }
        /// <summary>
        /// VoiceFastラベル
        /// </summary>
        [Parameter]
        public string LabelTextVoiceFast { get; set; }
        /// <summary>
        /// VoiceSlowラベル
        /// </summary>
        [Parameter]
        public string LabelTextVoiceSlow { get; set; }
        /// <summary>
        /// クラウド音声合成
        /// </summary>
        [Parameter]
        public bool IsSpeechCloud { get; set; }

        /// <summary>
        /// 話す速度
        /// </summary>
        [Parameter]
        public double Speed { get; set; } = Properties.Settings.Default.PowerPointToMovieSpeed;

        /// <summary>
        /// 話す速度 (Cloud)
        /// </summary>
        [Parameter]
        public int SpeedR { get; set; } = Properties.Settings.Default.PowerPointToMovieSpeedR;

        /// <summary>
        /// 活性/非活性
        /// </summary>
        [Parameter]
        public bool IsValid { get; set; } = true;

        /// <summary>
        /// 話すトーン
        /// </summary>
        [Parameter]
        public double Pitch { get; set; } = Properties.Settings.Default.PowerPointToMoviePitch;
        
        /// <summary>
        /// 話すトーン (Cloud)
        /// </summary>
        [Parameter]
        public int PitchR { get; set; } = Properties.Settings.Default.PowerPointToMoviePitchR;

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ResourceService ResourceService { get; set; }

        #endregion

        #region 画面描画

        /// <summary>
        /// 画面描画
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The first six columns (2+3+1+2+3+1 = 12) form the slider line; after the break,
            // spacer columns keep each scale under its slider.
            builder.OpenComponent<BSRow>(0);
            builder.AddAttribute(1, "Align", Align.Center);
            builder.AddAttribute(2, "Justify", Justify.Start);
            builder.AddAttribute(3, "PaddingBottom", Padding.Five);
            // The fragment runs when BSRow renders its child content, so it reads whatever
            // property values are current at that moment.
            builder.AddAttribute(4, "ChildContent", new RenderFragment(row =>
            {
                // 速度ラベル
                row.OpenComponent<BSCol>(5);
                row.AddAttribute(6, "Column", "2");
                row.AddAttribute(7, "Class", "text-end");
                row.AddAttribute(8, "ChildContent", new RenderFragment(col =>
                {
                    // The label text is followed by a colon, so a label of "Speed" renders as
                    // "Speed:".
                    col.AddContent(9, LabelTextSpeed);
                    col.AddMarkupContent(10, ":\n    ");
                }));
                row.CloseComponent();
                row.AddMarkupContent(11, "\n    ");

                // 速度スライダー
                row.OpenComponent<BSCol>(12);
                row.AddAttribute(13, "Column", "3");
                row.AddAttribute(14, "ChildContent", new RenderFragment(col =>
                {
                    // IsValid only decides whether the slider is reachable by Tab ("-1" removes it
                    // from the tab order); no disabled attribute is set.
                    var tabIndex = IsValid ? "0" : "-1";
                    // The two branches use separate sequence ranges (15–26 and 27–38), so
                    // switching IsSpeechCloud makes the diff replace the input rather than patch
                    // its min, max and step.
                    if (IsSpeechCloud)
                    {
                        col.OpenElement(15, "input");
                        col.AddAttribute(16, "type", "range");
                        col.AddAttribute(17, "id", "input-speed");
                        col.AddAttribute(18, "class", "form-range");
                        col.AddAttribute(19, "style", "height:0.9rem");
                        col.AddAttribute(20, "tabindex", tabIndex);
                        col.AddAttribute(21, "step", "1");
                        col.AddAttribute(22, "min", "0");
                        // On the 0–200 integer scale, 100 is the midpoint and the value
                        // SpeedRNormalize restores.
                        col.AddAttribute(23, "max", "200");
                        // oninput fires on every move of the thumb, so SpeedR and the readout
                        // change while dragging, before onchange fires on release.
                        col.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputSpeedR));
                        col.AddAttribute(25, "value", BindConverter.FormatValue(SpeedR));
                        col.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => SpeedR = value, SpeedR));
                        // Marks the onchange binder as the writer of "value", the same pairing
                        // @bind produces, so the renderer keeps the DOM value and SpeedR in step.
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }
                    else
                    {
                        col.OpenElement(27, "input");
                        col.AddAttribute(28, "type", "range");
                        col.AddAttribute(29, "id", "input-speed");
                        col.AddAttribute(30, "class", "form-range");
                        col.AddAttribute(31, "style", "height:0.9rem");
                        col.AddAttribute(32, "tabindex", tabIndex);
                        // The local speed scale runs from 0.25 to 4.00 in steps of 0.01, with 1.0
                        // as the value SpeedNormalize restores.
                        col.AddAttribute(33, "step", "0.01");
                        col.AddAttribute(34, "min", "0.25");
                        col.AddAttribute(35, "max", "4.00");
                        col.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputSpeed));
                        col.AddAttribute(37, "value", BindConverter.FormatValue(Speed));
                        // The binder converts the changed string to a double before assigning
                        // Speed; the third argument is the current value it binds against.
                        col.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => Speed = value, Speed));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }
                }));
                row.CloseComponent();
                row.AddMarkupContent(39, "\n    ");

                // 速度表示
                row.OpenComponent<BSCol>(40);
                row.AddAttribute(41, "Column", "1");
                row.AddAttribute(42, "Class", "text-start");
                row.AddAttribute(43, "ChildContent", new RenderFragment(col =>
                {
                    if (IsSpeechCloud)
                    {
                        col.OpenElement(44, "output");
                        col.AddAttribute(45, "id", "label-speed");
                        // The integer scale needs no formatting; 100 shows as "100".
                        col.AddContent(46, SpeedR.ToString());
                        col.CloseElement();
                    }
                    else
                    {
                        col.OpenElement(47, "output");
                        col.AddAttribute(48, "id", "label-speed");
                        // "F2" always shows two decimals, for example 1.5 appears as "1.50".
                        col.AddContent(49, Speed.ToString("F2"));
                        col.CloseElement();
                    }
                }));
                row.CloseComponent();
                row.AddMarkupContent(50, "\n    ");

                // トーンラベル
                row.OpenComponent<BSCol>(51);
                row.AddAttribute(52, "Column", "2");
                row.AddAttribute(53, "Class", "text-end");
                row.AddAttribute(54, "ChildContent", new RenderFragment(col =>
                {
                    col.AddContent(55, LabelTextPitch);
                    col.AddMarkupContent(56, ":\n    ");
                }));
                row.CloseComponent();
                row.AddMarkupContent(57, "\n    ");

                // トーンスライダー
                row.OpenComponent<BSCol>(58);
                row.AddAttribute(59, "Column", "3");
                row.AddAttribute(60, "ChildContent", new RenderFragment(col =>
                {
                    var tabIndex = IsValid ? "0" : "-1";
                    if (IsSpeechCloud)
                    {
                        col.OpenElement(61, "input");
                        col.AddAttribute(62, "type", "range");
                        col.AddAttribute(63, "id", "input-pitch");
                        col.AddAttribute(64, "class", "form-range");
                        col.AddAttribute(65, "style", "height:0.9rem");
                        col.AddAttribute(66, "tabindex", tabIndex);
                        col.AddAttribute(67, "step", "1");
                        col.AddAttribute(68, "min", "0");
                        col.AddAttribute(69, "max", "200");
                        // As with speed, oninput updates PitchR during the drag, and the binder
                        // below writes it again when the change completes.
                        col.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputPitchR));
                        col.AddAttribute(71, "value", BindConverter.FormatValue(PitchR));
                        col.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => PitchR = value, PitchR));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }
                    else
                    {
                        col.OpenElement(73, "input");
                        col.AddAttribute(74, "type", "range");
                        col.AddAttribute(75, "id", "input-pitch");
                        col.AddAttribute(76, "class", "form-range");
                        col.AddAttribute(77, "style", "height:0.9rem");
                        col.AddAttribute(78, "tabindex", tabIndex);
                        // The local pitch scale runs from -20 to 20 in steps of 0.1, so 0.0, the
                        // value PitchNormalize restores, sits exactly in the middle.
                        col.AddAttribute(79, "step", "0.1");
                        col.AddAttribute(80, "min", "-20");
                        col.AddAttribute(81, "max", "20");
                        col.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputPitch));
                        col.AddAttribute(83, "value", BindConverter.FormatValue(Pitch));
                        col.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => Pitch = value, Pitch));
                        col.SetUpdatesAttributeName("value");
                        col.CloseElement();
                    }
                }));
                row.CloseComponent();
                row.AddMarkupContent(85, "\n    ");

                // トーン表示
                row.OpenComponent<BSCol>(86);
                row.AddAttribute(87, "Column", "1");
                row.AddAttribute(88, "Class", "text-start");
                row.AddAttribute(89, "ChildContent", new RenderFragment(col =>
                {
                    if (IsSpeechCloud)
                    {
                        col.OpenElement(90, "output");
                        col.AddAttribute(91, "id", "label-pitch");
                        col.AddContent(92, PitchR.ToString());
                        col.CloseElement();
                    }
                    else
                    {
                        col.OpenElement(93, "output");
                        col.AddAttribute(94, "id", "label-pitch");
                        // "F1" shows one decimal, for example 0 appears as "0.0".
                        col.AddContent(95, Pitch.ToString("F1"));
                        col.CloseElement();
                    }
                }));
                row.CloseComponent();
                row.AddMarkupContent(96, "\n\n    ");

                // Forces the following columns onto a new line, which holds the scale labels under
                // the sliders.
                row.OpenComponent<BSColBreak>(97);
                row.CloseComponent();
                row.AddMarkupContent(98, "\n\n    ");

                // An empty 2-wide column sits under the speed label, so the next column lines up
                // with the speed slider.
                row.OpenComponent<BSCol>(99);
                row.AddAttribute(100, "Column", "2");
                row.AddAttribute(101, "Class", "text-end");
                row.CloseComponent();
                row.AddMarkupContent(102, "\n    ");

                // 速度目盛り
                row.OpenComponent<BSCol>(103);
                row.AddAttribute(104, "Column", "3");
                // position-relative makes the absolutely placed labels inside position against
                // this column: start-0 pins left, end-0 pins right.
                row.AddAttribute(105, "Class", "position-relative");
                row.AddAttribute(106, "ChildContent", new RenderFragment(col =>
                {
                    col.OpenElement(107, "div");
                    col.AddAttribute(108, "class", "position-absolute top-0 start-0");
                    col.OpenElement(109, "small");
                    col.AddContent(110, LabelTextVoiceSlow);
                    col.CloseElement();
                    col.CloseElement();
                    if (IsSpeechCloud)
                    {
                        col.OpenElement(111, "div");
                        col.AddAttribute(112, "class", "position-absolute top-0");
                        // left:50% plus translateX(-50%) puts the label's centre at the track's
                        // midpoint, which is 100 on the 0–200 scale.
                        col.AddAttribute(113, "style", "left:50%;transform: translateX(-50%);cursor:pointer;");
                        col.OpenElement(114, "small");
                        col.AddAttribute(115, "style", "color:#00F");
                        // The callback is created with this component as receiver, so after
                        // SpeedRNormalize returns the component re-renders and the slider and
                        // readout show 100.
                        col.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SpeedRNormalize));
                        col.AddContent(117, LabelTextNormal);
                        col.CloseElement();
                        col.CloseElement();
                    }
                    else
                    {
                        col.OpenElement(118, "div");
                        col.AddAttribute(119, "class", "position-absolute top-0");
                        // In local mode the Normal label is placed at a quarter of the column
                        // width instead of the centre.
                        col.AddAttribute(120, "style", "left:25%;transform: translateX(-50%);cursor:pointer;");
                        col.OpenElement(121, "small");
                        col.AddAttribute(122, "style", "color:#00F");
                        col.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SpeedNormalize));
                        col.AddContent(124, LabelTextNormal);
                        col.CloseElement();
                        col.CloseElement();
                    }
                    col.OpenElement(125, "div");
                    col.AddAttribute(126, "class", "position-absolute top-0 end-0");
                    col.OpenElement(127, "small");
                    // The right-hand speed label reads the resource string directly rather than a
                    // parameter.
                    col.AddContent(128, Properties.Resources.PPToVideoVoiceFast);
                    col.CloseElement();
                    col.CloseElement();
                }));
                row.CloseComponent();
                row.AddMarkupContent(129, "\n    ");

                // This 1-wide spacer sits under the speed readout, and the 2-wide one after it
                // sits under the pitch label.
                row.OpenComponent<BSCol>(130);
                row.AddAttribute(131, "Column", "1");
                row.AddAttribute(132, "Class", "text-end");
                row.CloseComponent();
                row.AddMarkupContent(133, "\n    ");

                row.OpenComponent<BSCol>(134);
                row.AddAttribute(135, "Column", "2");
                row.AddAttribute(136, "Class", "text-end");
                row.CloseComponent();
                row.AddMarkupContent(137, "\n    ");

                // トーン目盛り
                row.OpenComponent<BSCol>(138);
                row.AddAttribute(139, "Column", "3");
                row.AddAttribute(140, "Class", "position-relative");
                row.AddAttribute(141, "ChildContent", new RenderFragment(col =>
                {
                    // Low is pinned to the left end, Normal is centred and High is pinned to the
                    // right end, matching the pitch slider's direction.
                    col.OpenElement(142, "div");
                    col.AddAttribute(143, "class", "position-absolute top-0 start-0");
                    col.OpenElement(144, "small");
                    col.AddContent(145, LabelTextVoiceLow);
                    col.CloseElement();
                    col.CloseElement();
                    col.AddMarkupContent(146, "\n        ");
                    col.OpenElement(147, "div");
                    // The same centred placement serves both modes, because 100 is the midpoint of
                    // 0–200 and 0.0 is the midpoint of -20 to 20.
                    col.AddAttribute(148, "class", "position-absolute top-0");
                    col.AddAttribute(149, "style", "left:50%;transform: translateX(-50%);cursor:pointer;");
                    col.OpenElement(150, "small");
                    col.AddAttribute(151, "style", "color:#00F");
                    // PitchNormalize looks at IsSpeechCloud itself, so one label and handler serve
                    // both modes.
                    col.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PitchNormalize));
                    col.AddContent(153, LabelTextNormal);
                    col.CloseElement();
                    col.CloseElement();
                    col.AddMarkupContent(154, "\n        ");
                    col.OpenElement(155, "div");
                    col.AddAttribute(156, "class", "position-absolute top-0 end-0");
                    col.OpenElement(157, "small");
                    col.AddContent(158, LabelTextVoiceHigh);
                    col.CloseElement();
                    col.CloseElement();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion

        #region イベント

        /// <summary>
        /// 話す速度変更
        /// </summary>
        /// <param name="e"></param>
        private void OnInputSpeed(ChangeEventArgs e)
        {
            Speed = System.Convert.ToDouble(e.Value);
        }

        /// <summary>
        /// 話す速度変更 (Cloud)
        /// </summary>
        /// <param name="e"></param>
        private void OnInputSpeedR(ChangeEventArgs e)
        {
            // Convert.ToInt16 fits the 0–200 range; the result widens to int, and a string with a
            // fraction or outside Int16 throws.
            SpeedR = System.Convert.ToInt16(e.Value);
        }

        /// <summary>
        /// 話す速度変更
        /// </summary>
        /// <param name="speed">話す速度</param>
        public void SetSpeed(double speed)
        {
            // For callers holding a component reference; if the parent also passes Speed as a
            // parameter, its next render assigns that value again.
            Speed = speed;
            // A call from outside an event handler triggers no render on its own, so
            // StateHasChanged is needed to refresh the slider and readout.
            StateHasChanged();
        }

        /// <summary>
        /// 話す速度変更 (Cloud)
        /// </summary>
        /// <param name="speed">話す速度</param>
        public void SetSpeedR(int speed)
        {
            SpeedR = speed;
            StateHasChanged();
        }

        /// <summary>
        /// 話す速度(通常に戻す)
        /// </summary>
        private void SpeedNormalize()
        {
            // No StateHasChanged is needed here because the onclick EventCallback re-renders the
            // component after the handler returns.
            Speed = 1.0;
        }

        /// <summary>
        /// 話す速度(通常に戻す)(Cloud)
        /// </summary>
        private void SpeedRNormalize()
        {
            // 100 is the midpoint of the 0–200 integer scale.
            SpeedR = 100;
        }

        /// <summary>
        /// 話すトーン変更
        /// </summary>
        /// <param name="e"></param>
        private void OnInputPitch(ChangeEventArgs e)
        {
            // Same parsing rules as OnInputSpeed; the value stays within -20 to 20 as long as it
            // comes from the slider.
            Pitch = System.Convert.ToDouble(e.Value);
        }

        /// <summary>
        /// 話すトーン変更 (Cloud)
        /// </summary>
        /// <param name="e"></param>
        private void OnInputPitchR(ChangeEventArgs e)
        {
            // Same Int16 conversion as OnInputSpeedR, with the result widened to int.
            PitchR = System.Convert.ToInt16(e.Value);
        }

        /// <summary>
        /// 話すトーン変更
        /// </summary>
        /// <param name="pitch">話すトーン</param>
        public void SetPitch(double pitch)
        {
            // As with SetSpeed, a Pitch parameter passed by the parent replaces this value on the
            // parent's next render.
            Pitch = pitch;
            StateHasChanged();
        }

        /// <summary>
        /// 話すトーン変更 (Cloud)
        /// </summary>
        /// <param name="pitch">話すトーン</param>
        public void SetPitchR(int pitch)
        {
            PitchR = pitch;
            // Needed for the same reason as in SetSpeed: without it the slider keeps showing the
            // old value until something else re-renders.
            StateHasChanged();
        }

        /// <summary>
        /// 話すトーン(通常に戻す)
        /// </summary>
        private void PitchNormalize()
        {
            // Only the active mode's value is reset; the other mode's value stays unchanged.
            if (IsSpeechCloud) PitchR = 100;

            else Pitch = 0.0;
        }

        #endregion

        /// <summary>
        /// 画面更新
        /// </summary>
        public void MyStateHasChanged()
        {
            // Makes the protected StateHasChanged callable from outside; like StateHasChanged, it
            // must run on the renderer's dispatcher, so other threads go through InvokeAsync.
            StateHasChanged();
        }
    }
}
