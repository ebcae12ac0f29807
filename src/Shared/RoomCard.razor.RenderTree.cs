/*
 * Builds the whole room card in one pass and picks which blocks to emit from Mode (None, Simple or
 * Full), State.ShowAdvanced and the collapsed state of each Host section. Most inputs do one of
 * two things. Some bind two ways to a property on Room, Room.Placement, Room.RoomGain,
 * Room.Variation or Host and then call a Host callback such as OnRoomPlacementParameterChanged.
 * Others hand the raw change event to a card or Host handler that parses it. The card fields
 * _showGeometry, _cornerFixups, _cornerRemoveRefused, _cornerEditRefused and _directivityStatus
 * only decide what is shown and how inputs are keyed; every value shown is read again from the
 * model on each render. The sections come in a fixed order: mode and advanced toggles, Simple
 * gains, Full layout, speakers, listener, surfaces, calculation options, then the sensitivity
 * check.
 */
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class RoomCard : CardBase<IRoomCardHost>
{
    /// <summary>
    /// Renders the whole room card in one pass. Every builder call carries a fixed sequence number
    /// tied to its place in this method, and the diff matches old and new frames by those numbers.
    /// A new element therefore needs its own unused number, and no number may be reused or moved
    /// into another branch. Every OpenElement or OpenComponent needs its matching Close call inside
    /// the same branch, or the tree nests wrongly for everything that follows.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {__builder.OpenElement(0, "div");
        // The mode heading is a plain field block with a label and a help note and no input.
        // Because the label has no for attribute and wraps no input, the radios below do not
        // depend on it.
        __builder.AddAttribute(1, "class", "field");
        // The label stays open after its text so the help note below lands inside it, next to the
        // room_mode_label text rather than on a line of its own.
        __builder.OpenElement(2, "label");
        __builder.AddContent(3, T("room_mode_label"));
        // The help note takes exactly two parameters, the card's Lang and the room_mode_help text.
        // Each is given its own sequence number so the diff can match them on every render.
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(4);
        // TypeCheck<string> only pins the argument to string when the code is built and hands the
        // value on unchanged, so Lang must stay a string for this call to compile.
        __builder.AddComponentParameter(5, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(6, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("room_mode_help"))));
        // The three closes in a row end the help note, the label and the field block, in that
        // order. After them comes a newline text node, and then the radio group opens as a sibling
        // block.
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();        __builder.AddMarkupContent(7, "\n");__builder.OpenElement(8, "div");
        // room-shape-toggle styles the group of three mode radios. The speaker aiming radios
        // further down reuse the same class for their own three-way choice.
        __builder.AddAttribute(9, "class", "room-shape-toggle");__builder.OpenElement(10, "label");__builder.OpenElement(11, "input");
        // Each radio is opened inside its own label, so clicking the caption text beside it
        // selects that radio as well as clicking the circle itself.
        __builder.AddAttribute(12, "type", "radio");
        // All three mode radios share the name "roomMode", so the browser keeps only one checked.
        __builder.AddAttribute(13, "name", "roomMode");
        __builder.AddAttribute(14, "value", "none");
        // checked is recomputed from Mode on every render. The handler ignores the event and
        // passes the radio's own mode, so the browser's value attribute is never parsed.
        __builder.AddAttribute(15, "checked", Mode == RoomCalculationMode.None);
        // The lambda takes no parameters, so the overload that drops the ChangeEventArgs is used.
        // Passing this as the receiver sends the event through this card, which then re-renders
        // and recomputes every checked attribute.
        __builder.AddAttribute(16, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnModeChanged(RoomCalculationMode.None)));
        // The input closes before the caption, so the space and the room_mode_none text are label
        // content beside the radio and not children of the input element.
        __builder.CloseElement();__builder.AddContent(17, " ");
        __builder.AddContent(18, T("room_mode_none"));
        // This close ends the None label. The newline and indent that follow are only whitespace
        // between the labels and carry no meaning for the layout logic.
        __builder.CloseElement();__builder.AddMarkupContent(19, "\n    ");
        // The Simple radio follows the None pattern step for step. Only the value string, the
        // checked test, the mode passed to OnModeChanged and the caption key differ.
        __builder.OpenElement(20, "label");__builder.OpenElement(21, "input");
        __builder.AddAttribute(22, "type", "radio");
        __builder.AddAttribute(23, "name", "roomMode");
        __builder.AddAttribute(24, "value", "simple");
        // Mode holds a single enum value, so at most one of the three checked tests can be true.
        // If Mode held a value other than these three, no radio would show as checked.
        __builder.AddAttribute(25, "checked", Mode == RoomCalculationMode.Simple);
        // Choosing Simple calls OnModeChanged with Simple. Which sections appear afterwards is
        // decided only by the Mode tests spread through this method on the next render.
        __builder.AddAttribute(26, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnModeChanged(RoomCalculationMode.Simple)));
        __builder.CloseElement();__builder.AddContent(27, " ");
        __builder.AddContent(28, T("room_mode_simple"));
        __builder.CloseElement();__builder.AddMarkupContent(29, "\n    ");
        // The Full radio completes the set. Full is the only mode whose branches below build the
        // layout, listener and surface sections.
        __builder.OpenElement(30, "label");__builder.OpenElement(31, "input");
        __builder.AddAttribute(32, "type", "radio");
        __builder.AddAttribute(33, "name", "roomMode");
        __builder.AddAttribute(34, "value", "full");
        __builder.AddAttribute(35, "checked", Mode == RoomCalculationMode.Full);
        // As with the other two, the event is discarded and the fixed Full value goes straight to
        // OnModeChanged, so the handler never has to parse the radio's value string.
        __builder.AddAttribute(36, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnModeChanged(RoomCalculationMode.Full)));
        __builder.CloseElement();__builder.AddContent(37, " ");
        __builder.AddContent(38, T("room_mode_full"));
        // These two closes end the Full label and the radio group. The next row holds the advanced
        // options checkbox, which is shown in every mode.
        __builder.CloseElement();        __builder.CloseElement();        __builder.AddMarkupContent(39, "\n");__builder.OpenElement(40, "div");
        // The advanced toggle is built in every mode, because State.ShowAdvanced also gates blocks
        // in the speakers section, which appears in None and Simple as well as Full.
        __builder.AddAttribute(41, "class", "row");__builder.OpenElement(42, "label");__builder.OpenElement(43, "input");
        __builder.AddAttribute(44, "type", "checkbox");
        // For a bool, FormatValue yields the boolean itself, so the renderer writes checked when
        // the flag is true and leaves it off when it is false, rather than writing a text value.
        __builder.AddAttribute(45, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(State.ShowAdvanced));
        // The binder stores the new ShowAdvanced value before OnAdvancedToggled runs.
        __builder.AddAttribute(46, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { State.ShowAdvanced = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: OnAdvancedToggled); }, value: State.ShowAdvanced), State.ShowAdvanced));
        // Marks "checked" as the attribute the browser changes on its own, so the renderer keeps
        // it in step after user edits. Every bound input in this card has a matching call.
        __builder.SetUpdatesAttributeName("checked");
        // Closing the input before the caption keeps the room_advanced_toggle text and its help
        // note as label content that sits beside the box.
        __builder.CloseElement();__builder.AddContent(47, " ");
        __builder.AddContent(48, T("room_advanced_toggle"));
        // The advanced help note is nested inside the label after the caption text, the same
        // placement used for the room gain and boundary gain toggles.
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(49);
        __builder.AddComponentParameter(50, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(51, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("room_advanced_help"))));
        // These closes end the help note, the label and the row, so the optional note paragraph
        // below is a sibling of the row and not part of the label.
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();
        // AdvancedInUseNote is evaluated once per render and reused for both the check and the
        // output.
        var advancedInUseNote = AdvancedInUseNote();
        
        // When the note is null or empty, no paragraph is rendered.
        if (!string.IsNullOrEmpty(advancedInUseNote))
        {__builder.OpenElement(52, "p");
        // The note paragraph uses the help class, the same styling given to the other explanatory
        // paragraphs in this card.
        __builder.AddAttribute(53, "class", "help");
        // The paragraph shows the text exactly as AdvancedInUseNote returned it, from the local
        // variable computed before the emptiness check.
        __builder.AddContent(54, advancedInUseNote);
        __builder.CloseElement();
        }
        
        // The Simple-mode controls: room gain and boundary gain toggles, each revealing its own
        // settings.
        if (Mode == RoomCalculationMode.Simple)
        {__builder.OpenElement(55, "div");
        // The room gain toggle row is built for Simple mode whether or not simple room gain is on,
        // so the user can always switch it back on.
        __builder.AddAttribute(56, "class", "row");__builder.OpenElement(57, "label");__builder.OpenElement(58, "input");
        __builder.AddAttribute(59, "type", "checkbox");
        // The checkbox reflects Room.RoomGain.SimpleRoomGain, the same flag that decides just
        // below whether the longest-dimension, slope and maximum fields are built.
        __builder.AddAttribute(60, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleRoomGain));
        // Both simple gain toggles call OnSimpleGainToggled after storing the new flag, not the
        // general placement callback.
        __builder.AddAttribute(61, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleRoomGain = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: OnSimpleGainToggled); }, value: Room.RoomGain.SimpleRoomGain), Room.RoomGain.SimpleRoomGain));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(62, " ");
        // roomsimple_room_gain captions the checkbox, and its help note,
        // roomsimple_room_gain_help, follows inside the same label.
        __builder.AddContent(63, T("roomsimple_room_gain"));
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(64);
        __builder.AddComponentParameter(65, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(66, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("roomsimple_room_gain_help"))));
        // These closes end the note, the label and the row, so the settings grid below is a
        // sibling of the toggle row and not nested under it.
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();
            // The longest-dimension, slope and maximum fields and the transition readout are shown
            // only while simple room gain is on.
            if (Room.RoomGain.SimpleRoomGain)
            {__builder.OpenElement(67, "div");
        // The grid holds the three simple room gain fields. It closes before the transition
        // readout, so the readout paragraph sits below the grid rather than in one of its cells.
        __builder.AddAttribute(68, "class", "grid");__builder.OpenElement(69, "div");
        __builder.AddAttribute(70, "class", "field");
        // data-unit marks the field's unit as cm. The same attribute appears on every measured
        // field in this card, with dB/oct, dB, %, ms or cm as fits.
        __builder.AddAttribute(71, "data-unit", "cm");__builder.OpenElement(72, "label");
        __builder.AddContent(73, T("roomsimple_longest"));
        // The label closes before the input opens, so this label wraps only its caption and is not
        // linked to the input by nesting.
        __builder.CloseElement();__builder.AddMarkupContent(74, "\n                ");__builder.OpenElement(75, "input");
        // A number input with step 1 makes the browser's spinner move in whole centimetres, with
        // min 1 setting its lower end.
        __builder.AddAttribute(76, "type", "number");
        __builder.AddAttribute(77, "step", "1");
        __builder.AddAttribute(78, "min", "1");
        // The shown value comes from AcousticsEngine.SimpleRoomLongestCm on the whole RoomGain,
        // not straight from the stored field. What is displayed can therefore differ from what was
        // last typed.
        __builder.AddAttribute(79, "value", CmText(AcousticsEngine.SimpleRoomLongestCm(Room.RoomGain)));
        // The entered text is parsed inside OnSimpleCmChanged. The writer lambda then stores it
        // with a floor of 1 cm, matching min="1": an entry of 0 or -5 is stored as 1.
        __builder.AddAttribute(80, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnSimpleCmChanged(e, v => Room.RoomGain.SimpleRoomLongestCm = Math.Max(v, 1.0))));
        // Two closes end the longest-dimension input and its field. The slope field then opens as
        // the next cell of the same grid.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(81, "\n            ");__builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "class", "field");
        // The slope field is marked in dB/oct, unlike the centimetre field before it and the dB
        // field after it.
        __builder.AddAttribute(84, "data-unit", "dB/oct");__builder.OpenElement(85, "label");
        __builder.AddContent(86, T("roomsimple_slope"));
        __builder.CloseElement();__builder.AddMarkupContent(87, "\n                ");__builder.OpenElement(88, "input");
        __builder.AddAttribute(89, "type", "number");
        // Step 1 makes the slope spinner move in whole dB per octave, and min 0 keeps the spinner
        // from going below zero.
        __builder.AddAttribute(90, "step", "1");
        __builder.AddAttribute(91, "min", "0");
        // min and max only bound the spinner and the browser's validation. The setter stores
        // whatever parses, and no clamp is applied here.
        __builder.AddAttribute(92, "max", "12");
        // Formatting and parsing use InvariantCulture so the decimal separator is always '.',
        // which is what a number input expects whatever the system locale.
        __builder.AddAttribute(93, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleRoomGainDbPerOctave, System.Globalization.CultureInfo.InvariantCulture));
        // The binder assigns SimpleRoomGainDbPerOctave first and only then invokes
        // Host.OnRoomPlacementParameterChanged, so the host always sees the new value. Every
        // two-way binding in this card that names a callback follows the same order.
        __builder.AddAttribute(94, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleRoomGainDbPerOctave = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.SimpleRoomGainDbPerOctave), Room.RoomGain.SimpleRoomGainDbPerOctave, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Two closes end the slope input and its field, and the maximum gain field opens as the
        // third cell of the grid.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(95, "\n            ");__builder.OpenElement(96, "div");
        __builder.AddAttribute(97, "class", "field");
        // The maximum gain field is marked in dB. Its label uses the roomsimple_max text.
        __builder.AddAttribute(98, "data-unit", "dB");__builder.OpenElement(99, "label");
        __builder.AddContent(100, T("roomsimple_max"));
        __builder.CloseElement();__builder.AddMarkupContent(101, "\n                ");__builder.OpenElement(102, "input");
        __builder.AddAttribute(103, "type", "number");
        __builder.AddAttribute(104, "step", "1");
        __builder.AddAttribute(105, "min", "0");
        // The 0 to 30 dB range is set only on the input. The binder stores any number it can
        // parse, just as the slope field's binder does.
        __builder.AddAttribute(106, "max", "30");
        // The maximum is formatted with the invariant culture, and the binder is given the same
        // culture to parse with, so a value such as 6.5 goes out and comes back as "6.5".
        __builder.AddAttribute(107, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleRoomGainMaxDb, System.Globalization.CultureInfo.InvariantCulture));
        // The host callback is called inside the setter lambda, so it runs only when the binder
        // actually calls the setter, once for each committed change of the maximum.
        __builder.AddAttribute(108, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleRoomGainMaxDb = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.SimpleRoomGainMaxDb), Room.RoomGain.SimpleRoomGainMaxDb, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Three closes end the maximum input, its field and the grid. The readout paragraph then
        // opens after the grid, still inside the SimpleRoomGain branch.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.OpenElement(109, "p");
        // The transition readout is a help paragraph. It shows a computed value and offers no
        // input.
        __builder.AddAttribute(110, "class", "help");
        // RoomTransitionHz returns a nullable value, and GetValueOrDefault turns null into 0, so
        // the readout shows "0" when no transition frequency is available. "0.#" keeps at most one
        // decimal: 123.45 shows as "123.5" and 80 as "80". No culture is passed, so the current
        // culture picks the separator.
        __builder.AddContent(111, T("roomsimple_room_gain_readout", AcousticsEngine.RoomTransitionHz(Room.RoomGain).GetValueOrDefault().ToString("0.#")));
        // Closing the readout ends the simple room gain block. The boundary gain toggle below is
        // outside that branch but still inside Simple mode.
        __builder.CloseElement();
            }
        // The boundary gain row is built in Simple mode whatever the room gain flag is, because
        // the two gain toggles are independent of each other.
        __builder.OpenElement(112, "div");
        __builder.AddAttribute(113, "class", "row");__builder.OpenElement(114, "label");__builder.OpenElement(115, "input");
        __builder.AddAttribute(116, "type", "checkbox");
        // The checkbox shows Room.RoomGain.SimpleBoundaryGain, the flag that also decides whether
        // the three boundary choices are built below.
        __builder.AddAttribute(117, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleBoundaryGain));
        __builder.AddAttribute(118, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleBoundaryGain = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: OnSimpleGainToggled); }, value: Room.RoomGain.SimpleBoundaryGain), Room.RoomGain.SimpleBoundaryGain));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(119, " ");
        // The boundary gain caption and its help note share the label, in the same arrangement as
        // the room gain toggle above.
        __builder.AddContent(120, T("roomsimple_boundary_gain"));
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(121);
        __builder.AddComponentParameter(122, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(123, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("roomsimple_boundary_gain_help"))));
        // These closes end the help note, the label and the row before the boundary choices open
        // as a separate row.
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();
            // The individual boundary choices appear only while boundary gain is on. Their stored
            // flags are kept when it is off.
            if (Room.RoomGain.SimpleBoundaryGain)
            {__builder.OpenElement(124, "div");
        // All three boundary checkboxes share one row, each wrapped in its own label so its
        // caption can be clicked.
        __builder.AddAttribute(125, "class", "row");__builder.OpenElement(126, "label");__builder.OpenElement(127, "input");
        __builder.AddAttribute(128, "type", "checkbox");
        __builder.AddAttribute(129, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleBoundaryWallBehind));
        // The wall-behind flag reports through Host.OnRoomPlacementParameterChanged, not
        // OnSimpleGainToggled, which only the two gain toggles call.
        __builder.AddAttribute(130, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleBoundaryWallBehind = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.SimpleBoundaryWallBehind), Room.RoomGain.SimpleBoundaryWallBehind));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(131, " ");
        __builder.AddContent(132, T("roomsimple_wall_behind"));
        // Closing the first label and opening the next keeps each boundary choice a separate
        // clickable unit inside the shared row.
        __builder.CloseElement();__builder.AddMarkupContent(133, "\n            ");__builder.OpenElement(134, "label");__builder.OpenElement(135, "input");
        __builder.AddAttribute(136, "type", "checkbox");
        __builder.AddAttribute(137, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleBoundarySideWall));
        // The side-wall flag is stored and reported in the same way as the wall behind, through
        // the general placement callback.
        __builder.AddAttribute(138, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleBoundarySideWall = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.SimpleBoundarySideWall), Room.RoomGain.SimpleBoundarySideWall));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(139, " ");
        __builder.AddContent(140, T("roomsimple_side_wall"));
        __builder.CloseElement();__builder.AddMarkupContent(141, "\n            ");__builder.OpenElement(142, "label");__builder.OpenElement(143, "input");
        __builder.AddAttribute(144, "type", "checkbox");
        __builder.AddAttribute(145, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.SimpleBoundaryFloor));
        // The floor flag completes the three boundary choices. All three use
        // Host.OnRoomPlacementParameterChanged after the flag is stored.
        __builder.AddAttribute(146, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.SimpleBoundaryFloor = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.SimpleBoundaryFloor), Room.RoomGain.SimpleBoundaryFloor));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(147, " ");
        __builder.AddContent(148, T("roomsimple_floor"));
        // Two closes end the floor label and the boundary row. The explanatory paragraph that
        // follows is still inside the boundary gain branch.
        __builder.CloseElement();        __builder.CloseElement();__builder.OpenElement(149, "p");
        __builder.AddAttribute(150, "class", "help");
        // The roomsimple_boundary_from_position text appears only while boundary gain is on,
        // directly under the three choices.
        __builder.AddContent(151, T("roomsimple_boundary_from_position"));
        __builder.CloseElement();
            }
        }

        
        // Footprint, height and the plan and side diagrams belong to Full mode only.
        if (Mode == RoomCalculationMode.Full)
        {__builder.OpenElement(152, "div");
        // Each subgroup header toggles its section by a string key. IsCollapsed and ToggleSection
        // must be given the same key, here "room_layout". The class, aria-expanded and the arrow
        // icon all follow that one state. tabindex and role make the header focusable and
        // announced as a button, but only a click is handled here.
        __builder.AddAttribute(153, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_layout") ? "" : " subgroup-open"));
        __builder.AddAttribute(154, "tabindex", "0");
        __builder.AddAttribute(155, "role", "button");
        // aria-expanded is written as the string "true" or "false", always the opposite of
        // IsCollapsed("room_layout"). A collapsed section therefore reports "false".
        __builder.AddAttribute(156, "aria-expanded", !Host.IsCollapsed("room_layout") ? "true" : "false");
        // The click handler takes no event data and only calls Host.ToggleSection. The body below
        // is then built or dropped on the render that follows.
        __builder.AddAttribute(157, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_layout")));__builder.OpenElement(158, "h2");
        // The h2 sits inside the clickable header, so clicking the room_group_layout title toggles
        // the section as well.
        __builder.AddContent(159, T("room_group_layout"));
        __builder.CloseElement();__builder.AddMarkupContent(160, "\n    ");__builder.OpenElement(161, "span");
        __builder.AddAttribute(162, "class", "collapse-icon");
        // The arrow reads the same IsCollapsed value as the class and aria-expanded: "▸" when
        // collapsed and "▾" when open.
        __builder.AddContent(163, Host.IsCollapsed("room_layout") ? "▸" : "▾");
        // Two closes end the arrow span and the header. The body is a sibling of the header, not
        // nested inside it.
        __builder.CloseElement();        __builder.CloseElement();
            // While the section is collapsed none of the layout body is built. Its inputs,
            // canvases and corner rows leave the page and are created afresh when the section
            // opens again.
            if (!Host.IsCollapsed("room_layout"))
            {__builder.OpenElement(164, "div");
        // The body wraps a grid holding the dimension fields. The freeform note and the diagrams
        // follow once the grid closes.
        __builder.AddAttribute(165, "class", "subgroup-body");__builder.OpenElement(166, "div");
        __builder.AddAttribute(167, "class", "grid");
            // Length and width fields exist only while the footprint is a rectangle. A freeform
            // shape is edited by its corners and shows the note below instead.
            if (Room.FootprintIsRectangle())
            {__builder.OpenElement(168, "div");
        // With a rectangular footprint, the length field is the first cell of the grid, followed
        // by width and then height.
        __builder.AddAttribute(169, "class", "field");
        __builder.AddAttribute(170, "data-unit", "cm");__builder.OpenElement(171, "label");
        __builder.AddContent(172, T("roomgain_length"));
        __builder.CloseElement();__builder.AddMarkupContent(173, "\n            ");__builder.OpenElement(174, "input");
        __builder.AddAttribute(175, "type", "number");
        __builder.AddAttribute(176, "step", "1");
        // min 1 means the browser's validation asks for a length of at least 1 cm.
        __builder.AddAttribute(177, "min", "1");
        // The length is read from Host.RoomRectangleLengthCm rather than from Room, so the host
        // decides how the rectangle's length is exposed.
        __builder.AddAttribute(178, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Host.RoomRectangleLengthCm, System.Globalization.CultureInfo.InvariantCulture));
        // Both the stored length and the callback belong to Host, so this card never writes the
        // rectangle's length into Room itself.
        __builder.AddAttribute(179, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Host.RoomRectangleLengthCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Host.RoomRectangleLengthCm), Host.RoomRectangleLengthCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // After the length field closes, the width field opens as the next cell of the same grid.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(180, "\n        ");__builder.OpenElement(181, "div");
        __builder.AddAttribute(182, "class", "field");
        __builder.AddAttribute(183, "data-unit", "cm");__builder.OpenElement(184, "label");
        __builder.AddContent(185, T("roomgain_width"));
        __builder.CloseElement();__builder.AddMarkupContent(186, "\n            ");__builder.OpenElement(187, "input");
        __builder.AddAttribute(188, "type", "number");
        __builder.AddAttribute(189, "step", "1");
        __builder.AddAttribute(190, "min", "1");
        // The width is read from Host.RoomRectangleWidthCm, paired with the length above, and
        // formatted with the invariant culture.
        __builder.AddAttribute(191, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Host.RoomRectangleWidthCm, System.Globalization.CultureInfo.InvariantCulture));
        // A width change is written to the host property and then reported with the same general
        // placement callback as the length.
        __builder.AddAttribute(192, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Host.RoomRectangleWidthCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Host.RoomRectangleWidthCm), Host.RoomRectangleWidthCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // These closes end the width input and its field, which ends the rectangle-only cells of
        // the grid.
        __builder.CloseElement();        __builder.CloseElement();
            }
        // The height field is outside the rectangle check, so rectangular and freeform rooms both
        // show it.
        __builder.OpenElement(193, "div");
        __builder.AddAttribute(194, "class", "field");
        __builder.AddAttribute(195, "data-unit", "cm");__builder.OpenElement(196, "label");
        __builder.AddContent(197, T("roomgain_height"));
        __builder.CloseElement();__builder.AddMarkupContent(198, "\n        ");__builder.OpenElement(199, "input");
        __builder.AddAttribute(200, "type", "number");
        __builder.AddAttribute(201, "step", "1");
        // Height allows 0, while length and width require at least 1 cm.
        __builder.AddAttribute(202, "min", "0");
        // Height is read from Room.RoomGain.RoomHeightCm directly, unlike length and width, which
        // go through Host properties.
        __builder.AddAttribute(203, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.RoomHeightCm, System.Globalization.CultureInfo.InvariantCulture));
        // Height changes go to OnRoomHeightChanged, not the general placement callback.
        __builder.AddAttribute(204, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.RoomHeightCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomHeightChanged); }, value: Room.RoomGain.RoomHeightCm), Room.RoomGain.RoomHeightCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Three closes end the height input, its field and the dimension grid.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
            // The freeform note uses the exact opposite of the rectangle check above, so a room
            // shows either the length and width fields or this note, never both.
            if (!Room.FootprintIsRectangle())
            {__builder.OpenElement(205, "p");
        // The note is a help paragraph with the roomshape_freeform_note text, placed below the
        // dimension grid.
        __builder.AddAttribute(206, "class", "help");
        __builder.AddContent(207, T("roomshape_freeform_note"));
        __builder.CloseElement();
            }__builder.OpenElement(208, "div");
        // room-diagrams wraps the plan and side views, and the first diagram block opens straight
        // away inside it.
        __builder.AddAttribute(209, "class", "room-diagrams");__builder.OpenElement(210, "div");
        __builder.AddAttribute(211, "class", "room-diagram room-diagram-footprint");__builder.OpenElement(212, "div");
        // The plan view's title comes from advplace_diagram_top, in its own title block above the
        // canvas.
        __builder.AddAttribute(213, "class", "room-diagram-title");
        __builder.AddContent(214, T("advplace_diagram_top"));
        __builder.CloseElement();__builder.AddMarkupContent(215, "\n        ");__builder.OpenElement(216, "div");
        // The canvas inside the editor block gets no content here; nothing in this method draws on
        // it.
        __builder.AddAttribute(217, "class", "room-footprint-editor");__builder.OpenElement(218, "canvas");
        // The fixed id must stay unique on the page, so only one rendered RoomCard may show this
        // block at a time. The width and height attributes set the canvas drawing buffer in
        // pixels, separately from the size CSS displays it at.
        __builder.AddAttribute(219, "id", "room-footprint-canvas");
        __builder.AddAttribute(220, "width", "640");
        __builder.AddAttribute(221, "height", "420");
        // role img together with the aria-label gives the canvas a text description, because its
        // drawing offers nothing readable to assistive technology.
        __builder.AddAttribute(222, "role", "img");
        __builder.AddAttribute(223, "aria-label", T("roomshape_canvas_plan_aria"));
        // Two closes end the canvas and its editor block, and the axis label follows under the
        // drawing.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(224, "\n        ");__builder.OpenElement(225, "div");
        __builder.AddAttribute(226, "class", "room-diagram-axis-label");
        // advplace_diagram_top_axes names the plan view's axes in a label placed beneath the
        // canvas.
        __builder.AddContent(227, T("advplace_diagram_top_axes"));
        // These closes end the plan axis label and its diagram block. The side view opens next as
        // a sibling with the same three-part structure.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(228, "\n    ");__builder.OpenElement(229, "div");
        __builder.AddAttribute(230, "class", "room-diagram room-diagram-footprint");__builder.OpenElement(231, "div");
        __builder.AddAttribute(232, "class", "room-diagram-title");
        // advplace_diagram_side gives the title of the side view.
        __builder.AddContent(233, T("advplace_diagram_side"));
        __builder.CloseElement();__builder.AddMarkupContent(234, "\n        ");__builder.OpenElement(235, "div");
        // The side view's editor block carries room-sideview-editor next to room-footprint-editor,
        // so it shares the plan editor's styling and adds its own.
        __builder.AddAttribute(236, "class", "room-footprint-editor room-sideview-editor");__builder.OpenElement(237, "canvas");
        // Same rule as the plan canvas: a fixed, page-unique id and a 640×420 drawing buffer.
        __builder.AddAttribute(238, "id", "room-sideview-canvas");
        __builder.AddAttribute(239, "width", "640");
        __builder.AddAttribute(240, "height", "420");
        __builder.AddAttribute(241, "role", "img");
        // The side canvas has its own accessible name, from roomshape_canvas_side_aria.
        __builder.AddAttribute(242, "aria-label", T("roomshape_canvas_side_aria"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(243, "\n        ");__builder.OpenElement(244, "div");
        __builder.AddAttribute(245, "class", "room-diagram-axis-label");
        __builder.AddContent(246, T("advplace_diagram_side_axes"));
        // Three closes end the side axis label, its diagram and the room-diagrams wrapper. A row
        // with the snap toggle and three reset buttons follows.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(247, "\n");__builder.OpenElement(248, "div");
        __builder.AddAttribute(249, "class", "row");__builder.OpenElement(250, "label");__builder.OpenElement(251, "input");
        __builder.AddAttribute(252, "type", "checkbox");
        // The snap checkbox reads Host.RoomFootprintSnapToRightAngles, a host property rather than
        // a Room field.
        __builder.AddAttribute(253, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Host.RoomFootprintSnapToRightAngles));
        // After the flag is stored, Host.OnRoomFootprintSnapChanged runs instead of the general
        // placement callback.
        __builder.AddAttribute(254, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Host.RoomFootprintSnapToRightAngles = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomFootprintSnapChanged); }, value: Host.RoomFootprintSnapToRightAngles), Host.RoomFootprintSnapToRightAngles));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(255, " ");
        __builder.AddContent(256, T("roomshape_snap_toggle"));
        // Each reset button uses the secondary class and sits in the same row as the snap toggle.
        __builder.CloseElement();__builder.AddMarkupContent(257, "\n    ");__builder.OpenElement(258, "button");
        __builder.AddAttribute(259, "class", "secondary");
        // type button stops the browser from treating a click as a form submission if the card is
        // ever placed inside a form.
        __builder.AddAttribute(260, "type", "button");
        // The L-shape reset is wired straight to Host.ResetRoomFootprintToLShape, so the card does
        // no work of its own on this click.
        __builder.AddAttribute(261, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Host.ResetRoomFootprintToLShape));
        __builder.AddContent(262, T("roomshape_reset_lshape"));
        __builder.CloseElement();__builder.AddMarkupContent(263, "\n    ");__builder.OpenElement(264, "button");
        __builder.AddAttribute(265, "class", "secondary");
        __builder.AddAttribute(266, "type", "button");
        // Resetting to a rectangle is handled entirely by Host.ResetRoomFootprintToRectangle,
        // wired the same way as the L-shape button.
        __builder.AddAttribute(267, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Host.ResetRoomFootprintToRectangle));
        __builder.AddContent(268, T("roomshape_reset_rectangle"));
        __builder.CloseElement();__builder.AddMarkupContent(269, "\n    ");__builder.OpenElement(270, "button");
        __builder.AddAttribute(271, "class", "secondary");
        __builder.AddAttribute(272, "type", "button");
        // The third button calls Host.ResetRoomFootprintView, and the card passes nothing else
        // with the click.
        __builder.AddAttribute(273, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Host.ResetRoomFootprintView));
        __builder.AddContent(274, T("roomshape_reset_view"));
        // Two closes end the view-reset button and the button row.
        __builder.CloseElement();        __builder.CloseElement();
            if (Mode == RoomCalculationMode.Full)
            {
            // Shown only after a calculation has produced a result with a positive transition
            // frequency. A zero or negative value hides the line instead of printing it.
            if (Design.Result != null && Design.Result.RoomGainTransitionHz > 0)
            {__builder.OpenElement(275, "p");
        // The transition line is a help paragraph under the buttons and before the list of mode
        // frequencies.
        __builder.AddAttribute(276, "class", "help");
        // The frequency is read from Design.Result, so it reflects the last stored result and is
        // not worked out from the room fields in this method.
        __builder.AddContent(277, T("roomgain_transition_dynamic", Design.Result.RoomGainTransitionHz.ToString("0.#")));
        __builder.CloseElement();
            }
            // The mode list needs a result with at least one frequency. An empty list hides the
            // paragraph instead of showing an empty sentence.
            if (Design.Result != null && Design.Result.RoomModeFrequenciesHz.Count > 0)
            {__builder.OpenElement(278, "p");
        __builder.AddAttribute(279, "class", "help");
        // Only the first ten frequencies are listed, in the order the result holds them. Nothing
        // is sorted here. Each is formatted with "0.#", so 41.0 shows as "41" and 35.24 as "35.2".
        __builder.AddContent(280, T("roomgain_modes_list", string.Join(", ", Design.Result.RoomModeFrequenciesHz.Take(10).Select(f => f.ToString("0.#")))));
        __builder.CloseElement();
            }
            }__builder.OpenElement(281, "div");
        // The geometry toggle row is part of the layout body, after the result lines and before
        // the corner rows it controls.
        __builder.AddAttribute(282, "class", "row");__builder.OpenElement(283, "label");__builder.OpenElement(284, "input");
        __builder.AddAttribute(285, "type", "checkbox");
        // _showGeometry is card state, not model state, so its value is neither stored in Room nor
        // passed to the host.
        __builder.AddAttribute(286, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_showGeometry));
        // _showGeometry is plain view state with no host callback. Toggling it only shows or hides
        // the corner and edge-length inputs and never starts a recalculation.
        __builder.AddAttribute(287, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _showGeometry = __value, _showGeometry));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(288, " ");
        // room_show_geometry captions the toggle, placed after a space inside the label.
        __builder.AddContent(289, T("room_show_geometry"));
        __builder.CloseElement();        __builder.CloseElement();
            // The corner inputs and both refusal notes are built only while _showGeometry is on.
            // The edge-length inputs in the surfaces section check the same flag.
            if (_showGeometry)
            {__builder.OpenElement(290, "p");
        __builder.AddAttribute(291, "class", "help");
        // The roomshape_corners_help text comes first, above the first corner row.
        __builder.AddContent(292, T("roomshape_corners_help"));
        __builder.CloseElement();
            // Count is read on every pass, so the loop follows the current vertex list when it is
            // rebuilt after an insert or remove.
            for (var ci = 0; ci < Polygon.Vertices.Count; ci++)
            {
            // A C# for-loop has a single ci variable shared by all iterations. The handlers below
            // would read ci only when clicked, by which time it equals Vertices.Count, so every
            // button would act on an index past the end. The per-iteration copy pins each row to
            // its own corner.
            var capturedIdx = ci;
            // vert is read once per row and reused for both inputs and both keys, so all four
            // describe the same vertex on this render.
            var vert = Polygon.Vertices[capturedIdx];
            // Each corner row uses boundary-row, the same row styling the wall, floor and ceiling
            // rows use further down.
            __builder.OpenElement(293, "div");
        __builder.AddAttribute(294, "class", "boundary-row");__builder.OpenElement(295, "div");
        __builder.AddAttribute(296, "class", "boundary-row-toggle");
        // The label shows the corner's one-based number: index 0 shows as corner 1 and index 3 as
        // corner 4.
        __builder.AddContent(297, T("roomshape_corner_label", capturedIdx + 1));
        __builder.CloseElement();__builder.AddMarkupContent(298, "\n        ");__builder.OpenElement(299, "div");
        __builder.AddAttribute(300, "class", "field");
        __builder.AddAttribute(301, "data-unit", "cm");__builder.OpenElement(302, "label");
        __builder.AddContent(303, T("roomshape_corner_x"));
        __builder.CloseElement();__builder.AddMarkupContent(304, "\n            ");__builder.OpenElement(305, "input");
        __builder.AddAttribute(306, "type", "number");
        __builder.AddAttribute(307, "step", "1");
        // min 0 keeps the browser's spinner at or above zero. The value that is stored is whatever
        // OnCornerChanged accepts.
        __builder.AddAttribute(308, "min", "0");
        // Corner coordinates are shown rounded to whole centimetres with the invariant culture, so
        // 123.6 shows as "124".
        __builder.AddAttribute(309, "value", vert.XCm.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        // The raw change event goes to OnCornerChanged with the row's index and isX true. Parsing
        // and checking the X value are left to that handler, and no binder is involved.
        __builder.AddAttribute(310, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnCornerChanged(capturedIdx, isX: true, e)));
        // The key holds the corner index, the _cornerFixups value and the vertex itself. If the
        // stored value has not changed, the diff sees the same "value" attribute and leaves
        // whatever the user last typed in the box. Changing _cornerFixups, or getting a different
        // vert, yields a new key, so the renderer throws away the input and builds a fresh one
        // that shows the model value. Because _cornerFixups is in every corner key, changing it
        // rebuilds all corner inputs at once.
        __builder.SetKey((capturedIdx, _cornerFixups, vert));
        // Two closes end the X input and its field, and the Y field opens in the same corner row.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(311, "\n        ");__builder.OpenElement(312, "div");
        __builder.AddAttribute(313, "class", "field");
        __builder.AddAttribute(314, "data-unit", "cm");__builder.OpenElement(315, "label");
        __builder.AddContent(316, T("roomshape_corner_y"));
        __builder.CloseElement();__builder.AddMarkupContent(317, "\n            ");__builder.OpenElement(318, "input");
        __builder.AddAttribute(319, "type", "number");
        __builder.AddAttribute(320, "step", "1");
        __builder.AddAttribute(321, "min", "0");
        // The Y coordinate is shown in the same whole-centimetre invariant format as X, so 87.4
        // shows as "87".
        __builder.AddAttribute(322, "value", vert.YCm.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        // OnCornerChanged gets the same index with isX false, so one handler serves both axes of
        // every corner.
        __builder.AddAttribute(323, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnCornerChanged(capturedIdx, isX: false, e)));
        // Same key scheme as the X input. The trailing 1 makes this key differ from the X input's
        // key for the same corner.
        __builder.SetKey((capturedIdx, _cornerFixups, vert, 1));
        // After the Y field closes, the insert and remove buttons share the corner-actions block.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(324, "\n        ");__builder.OpenElement(325, "div");
        __builder.AddAttribute(326, "class", "corner-actions");__builder.OpenElement(327, "button");
        __builder.AddAttribute(328, "type", "button");
        __builder.AddAttribute(329, "class", "secondary");
        // Insert passes the row's own index. Where the new corner goes relative to that index is
        // decided by OnInsertCorner.
        __builder.AddAttribute(330, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnInsertCorner(capturedIdx)));
        // The aria-label carries the one-based corner number, so assistive technology can tell
        // each insert button apart.
        __builder.AddAttribute(331, "aria-label", T("roomshape_corner_insert_aria", capturedIdx + 1));
        __builder.AddContent(332, T("roomshape_corner_insert"));
        __builder.CloseElement();__builder.AddMarkupContent(333, "\n            ");__builder.OpenElement(334, "button");
        __builder.AddAttribute(335, "type", "button");
        __builder.AddAttribute(336, "class", "secondary");
        // Remove also passes the row's index. OnRemoveCorner decides whether the removal goes
        // ahead, and a refused index is what _cornerRemoveRefused holds.
        __builder.AddAttribute(337, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRemoveCorner(capturedIdx)));
        // Removal is disabled at three corners or fewer, so the footprint always keeps at least a
        // triangle.
        __builder.AddAttribute(338, "disabled", Polygon.Vertices.Count <= 3);
        // The remove button's aria-label names its corner with the same one-based number as the
        // row label.
        __builder.AddAttribute(339, "aria-label", T("roomshape_corner_remove_aria", capturedIdx + 1));
        __builder.AddContent(340, T("roomshape_corner_remove"));
        // Three closes end the remove button, the actions block and the corner row, before this
        // row's refusal check.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                // The refusal warning is drawn under the one row whose removal was refused. When
                // _cornerRemoveRefused matches no index, no row shows it.
                if (_cornerRemoveRefused == capturedIdx)
                {__builder.OpenElement(341, "p");
        // The removal refusal is styled as a warning, not as a help paragraph.
        __builder.AddAttribute(342, "class", "warning");
        // role status makes assistive technology announce the refusal text when it appears under
        // the row.
        __builder.AddAttribute(343, "role", "status");
        __builder.AddContent(344, T("roomshape_corner_remove_refused"));
        __builder.CloseElement();
                }
            }
            // A single flag for any refused corner edit, shown once after all the rows rather than
            // per corner.
            if (_cornerEditRefused)
            {__builder.OpenElement(345, "p");
        // The general refusal note uses the help class, unlike the per-row removal warning, which
        // uses the warning class.
        __builder.AddAttribute(346, "class", "help");
        __builder.AddAttribute(347, "role", "status");
        // The roomshape_corner_refused text appears once, after every corner row and inside the
        // geometry branch.
        __builder.AddContent(348, T("roomshape_corner_refused"));
        __builder.CloseElement();
            }
            }
        // This close ends the layout body, matching the open at the start of the expanded branch.
        // The grid and diagrams inside it are already closed.
        __builder.CloseElement();
            }
        }

        
        // The speaker section appears in every mode. Only parts of it are limited to Full mode.
        __builder.OpenElement(349, "div");
        // The speakers header uses the room_positions key for its class, aria-expanded, arrow and
        // click; all four must name the same key or they drift apart.
        __builder.AddAttribute(350, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_positions") ? "" : " subgroup-open"));
        __builder.AddAttribute(351, "tabindex", "0");
        __builder.AddAttribute(352, "role", "button");
        __builder.AddAttribute(353, "aria-expanded", !Host.IsCollapsed("room_positions") ? "true" : "false");
        __builder.AddAttribute(354, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_positions")));__builder.OpenElement(355, "h2");
        // room_group_speakers gives the section title inside the clickable header.
        __builder.AddContent(356, T("room_group_speakers"));
        __builder.CloseElement();__builder.AddMarkupContent(357, "\n    ");__builder.OpenElement(358, "span");
        __builder.AddAttribute(359, "class", "collapse-icon");
        __builder.AddContent(360, Host.IsCollapsed("room_positions") ? "▸" : "▾");
        __builder.CloseElement();        __builder.CloseElement();
            // While the speakers section is collapsed, none of the count, position, design, delay,
            // crossover, aiming or directivity controls are built, whatever the mode.
            if (!Host.IsCollapsed("room_positions"))
            {__builder.OpenElement(361, "div");
        // The body opens a grid with a single field for the speaker count.
        __builder.AddAttribute(362, "class", "subgroup-body");__builder.OpenElement(363, "div");
        __builder.AddAttribute(364, "class", "grid");__builder.OpenElement(365, "div");
        __builder.AddAttribute(366, "class", "field");__builder.OpenElement(367, "label");
        // The count label's text comes first, and the pair note is placed inside the same label
        // after it.
        __builder.AddContent(368, T("advplace_speaker_count"));
            // With more than one modelled speaker, exactly one of two notes appears. This pair
            // note shows for exactly two speakers with room gain enabled, and the flat note below
            // shows in every other case. With 3 speakers, or 2 with room gain off, the flat note
            // is the one shown.
            if (Room.ModelledSpeakerCount() == 2 && Room.RoomGain.Enabled)
            {__builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(369);
        __builder.AddComponentParameter(370, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        // The pair note gets the modelled count as its format argument. Inside this branch that
        // count is always 2.
        __builder.AddComponentParameter(371, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("advplace_speaker_count_pair_help", Room.ModelledSpeakerCount()))));
        __builder.CloseComponent();
            }        __builder.CloseElement();__builder.AddMarkupContent(372, "\n        ");__builder.OpenElement(373, "input");
        // The count box is a number input placed after the label, in the same field.
        __builder.AddAttribute(374, "type", "number");
        __builder.AddAttribute(375, "step", "1");
        __builder.AddAttribute(376, "min", "1");
        // The speaker count is limited to 1..4 by the input attributes only. OnSpeakerCountChanged
        // runs after the new count is stored.
        __builder.AddAttribute(377, "max", "4");
        // The count is formatted and parsed with the invariant culture, like the other number
        // boxes bound in this card.
        __builder.AddAttribute(378, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerCount, System.Globalization.CultureInfo.InvariantCulture));
        // The per-speaker blocks below are counted with ModelledSpeakerCount(), not the
        // SpeakerCount this box writes, so the number of rows shown is whatever that method
        // returns.
        __builder.AddAttribute(379, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerCount = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnSpeakerCountChanged); }, value: Room.Placement.SpeakerCount), Room.Placement.SpeakerCount, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Three closes end the count input, its field and the grid.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
            // The flat note is only considered when more than one speaker is modelled. With one
            // speaker neither note appears.
            if (Room.ModelledSpeakerCount() > 1)
            {
            // This is the complement of the pair-note condition above, so the two notes never
            // appear together.
            if (Room.ModelledSpeakerCount() != 2 || !Room.RoomGain.Enabled)
            {__builder.OpenElement(380, "p");
        __builder.AddAttribute(381, "class", "help");
        // The flat note gets the modelled count as its format argument, for example 3.
        __builder.AddContent(382, T("advplace_speaker_count_flat_help", Room.ModelledSpeakerCount()));
        __builder.CloseElement();
            }
            }
            // Driver heights are offered only in Full mode with advanced options on, and only when
            // a two-way or three-way crossover is enabled.
            if (State.ShowAdvanced && Mode == RoomCalculationMode.Full)
            {
            // Within the Full and advanced branch, one of the two crossovers must be enabled. With
            // neither enabled the whole height block is skipped.
            if (Design.TwoWayCrossover.Enabled || Design.ThreeWayCrossover.Enabled)
            {__builder.OpenElement(383, "div");
        // The height mode select sits in its own grid, in a field with the wide modifier.
        __builder.AddAttribute(384, "class", "grid");__builder.OpenElement(385, "div");
        __builder.AddAttribute(386, "class", "field field-wide");__builder.OpenElement(387, "label");
        __builder.AddContent(388, T("advplace_driverheight_label"));
        __builder.CloseElement();__builder.AddMarkupContent(389, "\n        ");__builder.OpenElement(390, "select");
        __builder.AddAttribute(391, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.DriverHeightMode));
        // The binder parses the chosen option back into DriverHeightMode. Option values are the
        // enum members themselves, so they round-trip by member name, and renaming a member
        // changes the stored text.
        __builder.AddAttribute(392, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<SpeakerBoxDesigner.Models.DriverHeightMode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.DriverHeightMode = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.DriverHeightMode), Room.Placement.DriverHeightMode));
        // The select's value is marked as updated by the browser before its options are added as
        // children.
        __builder.SetUpdatesAttributeName("value");__builder.OpenElement(393, "option");
        __builder.AddAttribute(394, "value", SpeakerBoxDesigner.Models.DriverHeightMode.Shared);
        __builder.AddContent(395, T("advplace_driverheight_shared"));
        __builder.CloseElement();__builder.AddMarkupContent(396, "\n            ");__builder.OpenElement(397, "option");
        __builder.AddAttribute(398, "value", SpeakerBoxDesigner.Models.DriverHeightMode.Exact);
        __builder.AddContent(399, T("advplace_driverheight_exact"));
        __builder.CloseElement();__builder.AddMarkupContent(400, "\n            ");__builder.OpenElement(401, "option");
        // FromEnclosure is the third choice and the only mode that can show the missing-height
        // note below.
        __builder.AddAttribute(402, "value", SpeakerBoxDesigner.Models.DriverHeightMode.FromEnclosure);
        __builder.AddContent(403, T("advplace_driverheight_fromenclosure"));
        // Four closes end the last option, the select, the wide field and the grid.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                // Per-way height fields show for both Exact and FromEnclosure. In Shared mode no
                // per-way heights are asked for.
                if (Room.Placement.DriverHeightMode != SpeakerBoxDesigner.Models.DriverHeightMode.Shared)
                {__builder.OpenElement(404, "div");
        // The per-way heights share a grid holding the mid field, when there is one, and the
        // tweeter field.
        __builder.AddAttribute(405, "class", "grid");
                    // The mid height exists only for a three-way design, and the tweeter height
                    // below is always shown in this branch.
                    if (Design.ThreeWayCrossover.Enabled)
                    {__builder.OpenElement(406, "div");
        __builder.AddAttribute(407, "data-unit", "cm");
        __builder.AddAttribute(408, "class", "field");__builder.OpenElement(409, "label");
        // advplace_driverheight_mid labels the mid height, which only three-way designs reach.
        __builder.AddContent(410, T("advplace_driverheight_mid"));
        __builder.CloseElement();
                        // DerivedWayHeightsCm returns (mid, tweeter). A non-null mid height means
                        // it comes from elsewhere and is shown read-only. A null means the user
                        // enters MidrangeZCm by hand.
                        var (derivedMidZ, _) = Host.DerivedWayHeightsCm(Design, null);
                        
                        // A derived mid height takes priority over the stored MidrangeZCm. The
                        // manual input is built only when DerivedWayHeightsCm gives null.
                        if (derivedMidZ != null)
                        {__builder.OpenElement(411, "input");
        __builder.AddAttribute(412, "type", "number");
        __builder.AddAttribute(413, "step", "1");
        // A disabled attribute with no value is written as true. With no onchange handler, the
        // derived input can never write anything back.
        __builder.AddAttribute(414, "disabled");
        // The derived height is shown with at most one decimal and a '.' separator, so 95.26 reads
        // "95.3" and 90.0 reads "90".
        __builder.AddAttribute(415, "value", derivedMidZ.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        // The derived and manual inputs get different keys. Switching between them then replaces
        // the element instead of patching a disabled, unbound input into a bound one, and the
        // manual field starts from the stored MidrangeZCm.
        __builder.SetKey("wayz-mid-derived");
        __builder.CloseElement();
                        }
                        else
                        {__builder.OpenElement(416, "input");
        __builder.AddAttribute(417, "type", "number");
        __builder.AddAttribute(418, "step", "1");
        // min 0 keeps the manual mid height spinner at or above zero.
        __builder.AddAttribute(419, "min", "0");
        // The manual height is capped at the room height.
        __builder.AddAttribute(420, "max", Room.HeightCmSafe());
        __builder.AddAttribute(421, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.MidrangeZCm, System.Globalization.CultureInfo.InvariantCulture));
        // The manual mid height reports through Host.OnHeightFieldChanged, the same callback
        // speaker 1's Z and the listener's Z use.
        __builder.AddAttribute(422, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.MidrangeZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.MidrangeZCm), Room.Placement.MidrangeZCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.SetKey("wayz-mid-manual");
        __builder.CloseElement();
                        }
                        // This close ends the mid field opened for three-way designs. It comes
                        // after the if and else, so it closes the field in both cases.
                        __builder.CloseElement();
                    }__builder.OpenElement(423, "div");
        // The tweeter height field is built in every non-Shared case, whether two-way or
        // three-way.
        __builder.AddAttribute(424, "data-unit", "cm");
        __builder.AddAttribute(425, "class", "field");__builder.OpenElement(426, "label");
        __builder.AddContent(427, T("advplace_driverheight_tweeter"));
        __builder.CloseElement();
                    // The tweeter takes the second item of the same tuple. A non-null value gives
                    // the disabled derived input and a null gives the editable TweeterZCm field,
                    // with keys kept distinct in the same way as for the mid field.
                    var (_, derivedTwZ) = Host.DerivedWayHeightsCm(Design, null);
                    
                    // A derived tweeter height makes this field read-only, in the same way as the
                    // mid field above.
                    if (derivedTwZ != null)
                    {__builder.OpenElement(428, "input");
        __builder.AddAttribute(429, "type", "number");
        __builder.AddAttribute(430, "step", "1");
        __builder.AddAttribute(431, "disabled");
        __builder.AddAttribute(432, "value", derivedTwZ.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetKey("wayz-tweeter-derived");
        __builder.CloseElement();
                    }
                    else
                    {__builder.OpenElement(433, "input");
        __builder.AddAttribute(434, "type", "number");
        __builder.AddAttribute(435, "step", "1");
        __builder.AddAttribute(436, "min", "0");
        // As with the manual mid height, the tweeter height's maximum is Room.HeightCmSafe().
        __builder.AddAttribute(437, "max", Room.HeightCmSafe());
        __builder.AddAttribute(438, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.TweeterZCm, System.Globalization.CultureInfo.InvariantCulture));
        // The tweeter height also goes through Host.OnHeightFieldChanged after TweeterZCm is
        // stored.
        __builder.AddAttribute(439, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.TweeterZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.TweeterZCm), Room.Placement.TweeterZCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.SetKey("wayz-tweeter-manual");
        __builder.CloseElement();
                    }
                    // Two closes end the tweeter field and the per-way grid.
                    __builder.CloseElement();                    __builder.CloseElement();
                    // This note appears only in FromEnclosure mode, when a height that should be
                    // derived is missing. That means no tweeter height, or, with a three-way
                    // crossover enabled, no mid height either. In a two-way design a missing mid
                    // height never triggers it.
                    if (Room.Placement.DriverHeightMode == SpeakerBoxDesigner.Models.DriverHeightMode.FromEnclosure
                        && (Host.DerivedWayHeightsCm(Design, null).Item2 == null || (Design.ThreeWayCrossover.Enabled && Host.DerivedWayHeightsCm(Design, null).Item1 == null)))
                    {__builder.OpenElement(440, "p");
        // The missing-height note is a help paragraph with the advplace_driverheight_no_box text.
        __builder.AddAttribute(441, "class", "help");
        __builder.AddContent(442, T("advplace_driverheight_no_box"));
        __builder.CloseElement();
                    }__builder.OpenElement(443, "p");
        // The exact-heights warning has no condition of its own inside this branch, so it shows
        // whenever the mode is Exact or FromEnclosure.
        __builder.AddAttribute(444, "class", "warning");
        __builder.AddContent(445, T("advplace_driverheight_exact_warn"));
        __builder.CloseElement();
                }
            }
            }
            // Arrival-time matching is offered only outside Full mode and only with more than one
            // speaker.
            if (Mode != RoomCalculationMode.Full && Room.ModelledSpeakerCount() > 1)
            {__builder.OpenElement(446, "div");
        // The arrival-time row is built only outside Full mode and only with more than one
        // modelled speaker.
        __builder.AddAttribute(447, "class", "row");__builder.OpenElement(448, "label");__builder.OpenElement(449, "input");
        __builder.AddAttribute(450, "type", "checkbox");
        __builder.AddAttribute(451, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.FreeFieldArrivalTime));
        // The FreeFieldArrivalTime flag is stored and then reported with the general placement
        // callback.
        __builder.AddAttribute(452, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.FreeFieldArrivalTime = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.FreeFieldArrivalTime), Room.Placement.FreeFieldArrivalTime));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(453, " ");
        __builder.AddContent(454, T("advplace_arrival_time"));
        // Its help note sits inside the label, after the advplace_arrival_time caption.
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(455);
        __builder.AddComponentParameter(456, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(457, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("advplace_arrival_time_help"))));
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();
            }__builder.OpenElement(458, "p");
        // The speaker heading paragraph introduces the first speaker's fields, and the mix help
        // note is nested inside it.
        __builder.AddAttribute(459, "class", "help");
        __builder.AddContent(460, T("advplace_speaker_heading"));
            // The mix note appears only with more than one modelled speaker.
            if (Room.ModelledSpeakerCount() > 1)
            {__builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(461);
        __builder.AddComponentParameter(462, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(463, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("advplace_speaker_mix_help"))));
        __builder.CloseComponent();
            }        __builder.CloseElement();__builder.AddMarkupContent(464, "\n");__builder.OpenElement(465, "div");
        // This grid holds speaker 1's X, Y and Z fields, and then its listener distance, design
        // and delay fields, closing after the delay.
        __builder.AddAttribute(466, "class", "grid");__builder.OpenElement(467, "div");
        __builder.AddAttribute(468, "class", "field");
        __builder.AddAttribute(469, "data-unit", "cm");__builder.OpenElement(470, "label");
        __builder.AddContent(471, T("advplace_x_label"));
        __builder.CloseElement();__builder.AddMarkupContent(472, "\n        ");__builder.OpenElement(473, "input");
        __builder.AddAttribute(474, "type", "number");
        __builder.AddAttribute(475, "step", "1");
        __builder.AddAttribute(476, "min", "0");
        // The number box max goes through InRoom, while the Full-mode slider below uses
        // WidthCmSafe directly.
        __builder.AddAttribute(477, "max", InRoom(Room.WidthCmSafe()));
        // Speaker 1's X is Room.Placement.SpeakerXCm, bound both ways with the invariant culture.
        __builder.AddAttribute(478, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerXCm, System.Globalization.CultureInfo.InvariantCulture));
        // An X change is reported through Host.OnSpeakerPositionChanged after SpeakerXCm is
        // stored.
        __builder.AddAttribute(479, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerXCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnSpeakerPositionChanged); }, value: Room.Placement.SpeakerXCm), Room.Placement.SpeakerXCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            // Sliders appear only in Full mode. The number box and the slider write the same
            // property and call the same callback, so either one moves the other on the next
            // render.
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(480, "input");
        // The range slider is the second control in the same X field, right after the number box.
        __builder.AddAttribute(481, "type", "range");
        __builder.AddAttribute(482, "class", "pos-slider");
        __builder.AddAttribute(483, "min", "0");
        // The slider ends at WidthCmSafe(), so X runs along the room's width.
        __builder.AddAttribute(484, "max", Room.WidthCmSafe());
        __builder.AddAttribute(485, "step", "1");
        // No culture is passed here, so the slider's value is formatted and parsed with the
        // current culture, unlike the number box beside it.
        __builder.AddAttribute(486, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerXCm));
        // Releasing the slider writes SpeakerXCm and calls the same host callback as the number
        // box.
        __builder.AddAttribute(487, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerXCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnSpeakerPositionChanged); }, value: Room.Placement.SpeakerXCm), Room.Placement.SpeakerXCm));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            }        __builder.CloseElement();__builder.AddMarkupContent(488, "\n    ");__builder.OpenElement(489, "div");
        __builder.AddAttribute(490, "class", "field");
        __builder.AddAttribute(491, "data-unit", "cm");__builder.OpenElement(492, "label");
        __builder.AddContent(493, T("advplace_y_label"));
        __builder.CloseElement();__builder.AddMarkupContent(494, "\n        ");__builder.OpenElement(495, "input");
        __builder.AddAttribute(496, "type", "number");
        __builder.AddAttribute(497, "step", "1");
        __builder.AddAttribute(498, "min", "0");
        // Y is capped against LengthCmSafe(), so Y runs along the room's length while X runs along
        // its width.
        __builder.AddAttribute(499, "max", InRoom(Room.LengthCmSafe()));
        __builder.AddAttribute(500, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerYCm, System.Globalization.CultureInfo.InvariantCulture));
        // A Y change goes through Host.OnSpeakerPositionChanged, the same callback as X.
        __builder.AddAttribute(501, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerYCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnSpeakerPositionChanged); }, value: Room.Placement.SpeakerYCm), Room.Placement.SpeakerYCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(502, "input");
        __builder.AddAttribute(503, "type", "range");
        __builder.AddAttribute(504, "class", "pos-slider");
        __builder.AddAttribute(505, "min", "0");
        // The Y slider ends at LengthCmSafe(), matching the axis of the Y number box.
        __builder.AddAttribute(506, "max", Room.LengthCmSafe());
        __builder.AddAttribute(507, "step", "1");
        __builder.AddAttribute(508, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerYCm));
        __builder.AddAttribute(509, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerYCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnSpeakerPositionChanged); }, value: Room.Placement.SpeakerYCm), Room.Placement.SpeakerYCm));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            }        __builder.CloseElement();__builder.AddMarkupContent(510, "\n    ");__builder.OpenElement(511, "div");
        __builder.AddAttribute(512, "class", "field");
        __builder.AddAttribute(513, "data-unit", "cm");__builder.OpenElement(514, "label");
        // The Z field holds the first speaker's height and is marked in cm.
        __builder.AddContent(515, T("advplace_z_label"));
        __builder.CloseElement();__builder.AddMarkupContent(516, "\n        ");__builder.OpenElement(517, "input");
        __builder.AddAttribute(518, "type", "number");
        __builder.AddAttribute(519, "step", "1");
        __builder.AddAttribute(520, "min", "0");
        // The Z box's maximum comes from InRoom applied to HeightCmSafe(), the same pattern as the
        // X and Y boxes.
        __builder.AddAttribute(521, "max", InRoom(Room.HeightCmSafe()));
        __builder.AddAttribute(522, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerZCm, System.Globalization.CultureInfo.InvariantCulture));
        // Height coordinates report through OnHeightFieldChanged, not OnSpeakerPositionChanged,
        // which only X and Y use.
        __builder.AddAttribute(523, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.SpeakerZCm), Room.Placement.SpeakerZCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(524, "input");
        __builder.AddAttribute(525, "type", "range");
        __builder.AddAttribute(526, "class", "pos-slider");
        __builder.AddAttribute(527, "min", "0");
        // The Z slider ends at HeightCmSafe().
        __builder.AddAttribute(528, "max", Room.HeightCmSafe());
        __builder.AddAttribute(529, "step", "1");
        __builder.AddAttribute(530, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerZCm));
        // The Z slider writes SpeakerZCm and calls Host.OnHeightFieldChanged, the same path as the
        // Z number box.
        __builder.AddAttribute(531, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.SpeakerZCm), Room.Placement.SpeakerZCm));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
            }        __builder.CloseElement();
            // Outside Full mode there is no listener position, so each speaker takes a listener
            // distance instead. The minimum distance is 10 cm.
            if (Mode != RoomCalculationMode.Full)
            {__builder.OpenElement(532, "div");
        // The listener distance field is marked in cm, like the position fields beside it.
        __builder.AddAttribute(533, "class", "field");
        __builder.AddAttribute(534, "data-unit", "cm");__builder.OpenElement(535, "label");
        __builder.AddContent(536, T("advplace_listener_distance"));
        __builder.CloseElement();__builder.AddMarkupContent(537, "\n            ");__builder.OpenElement(538, "input");
        __builder.AddAttribute(539, "type", "number");
        __builder.AddAttribute(540, "step", "1");
        __builder.AddAttribute(541, "min", "10");
        // The shown distance is derived by ListenerDistanceCm for speaker 1.
        // OnListenerDistanceChanged handles parsing the entry.
        __builder.AddAttribute(542, "value", CmText(ListenerDistanceCm(1)));
        // The distance goes to OnListenerDistanceChanged with speaker 1's one-based index and the
        // raw change event, so parsing is left to that handler.
        __builder.AddAttribute(543, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnListenerDistanceChanged(1, e)));
        __builder.CloseElement();        __builder.CloseElement();
            }
            // The design picker appears when there is more than one speaker or more than one
            // project. With one speaker and one project there is nothing to choose.
            if (Room.ModelledSpeakerCount() > 1 || Workspace.Projects.Count > 1)
            {__builder.OpenElement(544, "div");
        // The design field holds a label and a select in one block.
        __builder.AddAttribute(545, "class", "field");__builder.OpenElement(546, "label");
        __builder.AddContent(547, T("advplace_speaker_design"));
        __builder.CloseElement();__builder.AddMarkupContent(548, "\n            ");__builder.OpenElement(549, "select");
        // The selected value comes from SpeakerDesignSelectValue and is set one way. Changes go
        // through OnSpeakerDesignChanged instead of a two-way binding.
        __builder.AddAttribute(550, "value", SpeakerDesignSelectValue(oneBasedIndex: 1));
        // A design change goes to OnSpeakerDesignChanged with index 1 and the raw event.
        __builder.AddAttribute(551, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerDesignChanged(1, e)));
                // One option is built for each project in Workspace.Projects, in list order.
                for (var pi = 0; pi < Workspace.Projects.Count; pi++)
                {
                    var capturedPi = pi;
                    __builder.OpenElement(552, "option");
        // Option values are project indices. A stored choice points at a position in
        // Workspace.Projects, so reordering the projects changes which design it selects.
        __builder.AddAttribute(553, "value", capturedPi);
        // The option text comes from DesignWorkspace.ProjectDisplayName, given the project, its
        // index and the current Lang.
        __builder.AddContent(554, DesignWorkspace.ProjectDisplayName(Workspace.Projects[capturedPi], capturedPi, Lang));
        __builder.CloseElement();
                }
                // Two closes end the select and the design field.
                __builder.CloseElement();        __builder.CloseElement();
            }
            // Speaker 1's delay binds straight to SpeakerDelayMs. Speakers 2..N read
            // SpeakerDelayMsFor(index) and write through OnSpeakerDelayChanged. The field shows
            // only with advanced options on and more than one speaker, because a delay only
            // matters relative to another speaker.
            if (State.ShowAdvanced && Room.ModelledSpeakerCount() > 1)
            {__builder.OpenElement(555, "div");
        // The delay field for speaker 1 is marked in ms.
        __builder.AddAttribute(556, "class", "field");
        __builder.AddAttribute(557, "data-unit", "ms");__builder.OpenElement(558, "label");
        __builder.AddContent(559, T("advplace_speaker_delay"));
        __builder.CloseElement();__builder.AddMarkupContent(560, "\n            ");__builder.OpenElement(561, "input");
        __builder.AddAttribute(562, "type", "number");
        // Step 0.1 makes the spinner move in tenths of a millisecond. The box sets no min or max,
        // so the browser accepts negative delays.
        __builder.AddAttribute(563, "step", "0.1");
        __builder.AddAttribute(564, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.SpeakerDelayMs, System.Globalization.CultureInfo.InvariantCulture));
        // Speaker 1's delay is stored in SpeakerDelayMs and reported with the general placement
        // callback.
        __builder.AddAttribute(565, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.SpeakerDelayMs = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.SpeakerDelayMs), Room.Placement.SpeakerDelayMs, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();
            }        __builder.CloseElement();
            // Speaker 1's crossover block needs advanced options on and is shown in every mode.
            if (State.ShowAdvanced)
            {__builder.OpenElement(566, "label");__builder.OpenElement(567, "input");
        __builder.AddAttribute(568, "type", "checkbox");
        // The crossover toggle is one-way. The checked state is read from SpeakerCrossoverFor(1),
        // and the change goes through OnSpeakerCrossoverEnabledChanged, not a binder.
        __builder.AddAttribute(569, "checked", Room.Placement.SpeakerCrossoverFor(1).Enabled);
        __builder.AddAttribute(570, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverEnabledChanged(1, e)));
        __builder.CloseElement();__builder.AddContent(571, " ");
        __builder.AddContent(572, T("advplace_speaker_xo_toggle"));
        // The label closes before the help note opens, so the note sits outside the label, unlike
        // the help notes of the checkbox rows above.
        __builder.CloseElement();__builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(573);
        __builder.AddComponentParameter(574, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(575, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("advplace_speaker_xo_help"))));
        __builder.CloseComponent();
                // The filter fields show only while this speaker's crossover is enabled.
                if (Room.Placement.SpeakerCrossoverFor(1).Enabled)
                {__builder.OpenElement(576, "div");
        // The four filter fields share one grid: high-pass frequency and slope, then low-pass
        // frequency and slope.
        __builder.AddAttribute(577, "class", "grid");__builder.OpenElement(578, "div");
        __builder.AddAttribute(579, "class", "field");__builder.OpenElement(580, "label");
        __builder.AddContent(581, T("advplace_speaker_xo_hp"));
        __builder.CloseElement();__builder.AddMarkupContent(582, "\n                ");__builder.OpenElement(583, "input");
        __builder.AddAttribute(584, "type", "number");
        __builder.AddAttribute(585, "step", "1");
        __builder.AddAttribute(586, "min", "0");
        __builder.AddAttribute(587, "max", "20000");
        // Frequencies are limited to 0..20000 Hz by the input attributes only. Parsing and storing
        // happen in OnSpeakerCrossoverFrequencyChanged.
        __builder.AddAttribute(588, "value", Room.Placement.SpeakerCrossoverFor(1).HighPassHz);
        // The high-pass entry goes to OnSpeakerCrossoverFrequencyChanged with highPass true, so
        // one handler serves both filter edges.
        __builder.AddAttribute(589, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverFrequencyChanged(1, highPass: true, e)));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(590, "\n            ");__builder.OpenElement(591, "div");
        __builder.AddAttribute(592, "class", "field");__builder.OpenElement(593, "label");
        __builder.AddContent(594, T("advplace_speaker_xo_hp_slope"));
        __builder.CloseElement();__builder.AddMarkupContent(595, "\n                ");__builder.OpenElement(596, "select");
        // The slope select's value is the stored high-pass slope, set one way. The options below
        // supply the matching values.
        __builder.AddAttribute(597, "value", Room.Placement.SpeakerCrossoverFor(1).HighPassSlopeDbPerOctave);
        // OnSpeakerCrossoverSlopeChanged receives the raw event, so turning the chosen option back
        // into a slope is up to that handler.
        __builder.AddAttribute(598, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverSlopeChanged(1, highPass: true, e)));
                    // Both slope selects offer exactly RoomSetupExtensions.CrossoverSlopeOptions.
                    // A stored slope outside that list has no matching option to show.
                    foreach (var s in RoomSetupExtensions.CrossoverSlopeOptions)
                    {__builder.OpenElement(599, "option");
        // Each option value is the slope itself, so a stored slope equal to one of them selects
        // that option.
        __builder.AddAttribute(600, "value", s);
        // The caption passes the slope as the format argument of advplace_speaker_xo_slope_option.
        __builder.AddContent(601, T("advplace_speaker_xo_slope_option", s));
        __builder.CloseElement();
                    }
                    __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(602, "\n            ");__builder.OpenElement(603, "div");
        __builder.AddAttribute(604, "class", "field");__builder.OpenElement(605, "label");
        __builder.AddContent(606, T("advplace_speaker_xo_lp"));
        __builder.CloseElement();__builder.AddMarkupContent(607, "\n                ");__builder.OpenElement(608, "input");
        __builder.AddAttribute(609, "type", "number");
        __builder.AddAttribute(610, "step", "1");
        __builder.AddAttribute(611, "min", "0");
        __builder.AddAttribute(612, "max", "20000");
        // The low-pass frequency is read from the same per-speaker crossover as the high-pass
        // frequency.
        __builder.AddAttribute(613, "value", Room.Placement.SpeakerCrossoverFor(1).LowPassHz);
        // highPass false sends the same handler to the low-pass edge.
        __builder.AddAttribute(614, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverFrequencyChanged(1, highPass: false, e)));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(615, "\n            ");__builder.OpenElement(616, "div");
        __builder.AddAttribute(617, "class", "field");__builder.OpenElement(618, "label");
        __builder.AddContent(619, T("advplace_speaker_xo_lp_slope"));
        __builder.CloseElement();__builder.AddMarkupContent(620, "\n                ");__builder.OpenElement(621, "select");
        __builder.AddAttribute(622, "value", Room.Placement.SpeakerCrossoverFor(1).LowPassSlopeDbPerOctave);
        // The low-pass slope select uses the same handler with highPass false.
        __builder.AddAttribute(623, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverSlopeChanged(1, highPass: false, e)));
                    // The low-pass slope offers the same option list as the high-pass slope.
                    foreach (var s in RoomSetupExtensions.CrossoverSlopeOptions)
                    {__builder.OpenElement(624, "option");
        __builder.AddAttribute(625, "value", s);
        __builder.AddContent(626, T("advplace_speaker_xo_slope_option", s));
        __builder.CloseElement();
                    }
                    // Three closes end the low-pass select, its field and the filter grid. The
                    // inactive note follows the grid.
                    __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                    // Enabled but inactive: the crossover is switched on, yet its settings filter
                    // nothing, and this note says so.
                    if (!Room.Placement.SpeakerCrossoverFor(1).FiltersAnything)
                    {__builder.OpenElement(627, "p");
        // The inactive note is a help paragraph with the advplace_speaker_xo_inactive text.
        __builder.AddAttribute(628, "class", "help");
        __builder.AddContent(629, T("advplace_speaker_xo_inactive"));
        __builder.CloseElement();
                    }
                }
            }
            // Speakers are numbered from 1. Speaker 1 is edited by the fields above, so this loop
            // covers speakers 2 to ModelledSpeakerCount inclusive and does not run at all when
            // only one speaker is modelled.
            for (var spk = 2; spk <= Room.ModelledSpeakerCount(); spk++)
            {
            // spkIdx is copied for the same reason as the corner index. The handlers for speakers
            // 2..N run long after the loop has ended, and without the copy they would all see the
            // final spk value.
            var spkIdx = spk;__builder.OpenElement(630, "p");
        // Each extra speaker starts with a heading paragraph that carries its one-based number.
        __builder.AddAttribute(631, "class", "help");
        __builder.AddContent(632, T("advplace_speakerN_heading", spkIdx));
        __builder.CloseElement();__builder.AddMarkupContent(633, "\n    ");__builder.OpenElement(634, "div");
        // Each extra speaker gets its own grid, opened here and closed after its delay field.
        __builder.AddAttribute(635, "class", "grid");__builder.OpenElement(636, "div");
        __builder.AddAttribute(637, "class", "field");
        __builder.AddAttribute(638, "data-unit", "cm");__builder.OpenElement(639, "label");
        __builder.AddContent(640, T("advplace_x_label"));
        __builder.CloseElement();__builder.AddMarkupContent(641, "\n            ");__builder.OpenElement(642, "input");
        __builder.AddAttribute(643, "type", "number");
        __builder.AddAttribute(644, "step", "1");
        __builder.AddAttribute(645, "min", "0");
        // Speaker N's X box uses the same InRoom-wrapped width limit as speaker 1's.
        __builder.AddAttribute(646, "max", InRoom(Room.WidthCmSafe()));
        // Speaker N's X is read from SpeakerPositionCm(spkIdx) and passed as a raw number, not
        // through FormatValue with the invariant culture as speaker 1's box is.
        __builder.AddAttribute(647, "value", Room.Placement.SpeakerPositionCm(spkIdx).XCm);
        // The char 'x', 'y' or 'z' tells Host.OnExtraSpeakerCoordChanged which coordinate of
        // speaker spkIdx to set. The number box and the slider for an axis pass the same char.
        __builder.AddAttribute(648, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'x', e)));
        __builder.CloseElement();
            // Extra speakers get sliders under the same Full-mode rule as speaker 1.
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(649, "input");
        __builder.AddAttribute(650, "type", "range");
        __builder.AddAttribute(651, "class", "pos-slider");
        __builder.AddAttribute(652, "min", "0");
        // The slider's range again ends at WidthCmSafe().
        __builder.AddAttribute(653, "max", Room.WidthCmSafe());
        __builder.AddAttribute(654, "step", "1");
        __builder.AddAttribute(655, "value", Room.Placement.SpeakerPositionCm(spkIdx).XCm);
        // The slider and the number box both pass 'x' for this speaker, so the host receives the
        // same arguments from either control.
        __builder.AddAttribute(656, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'x', e)));
        __builder.CloseElement();
            }        __builder.CloseElement();__builder.AddMarkupContent(657, "\n        ");__builder.OpenElement(658, "div");
        __builder.AddAttribute(659, "class", "field");
        __builder.AddAttribute(660, "data-unit", "cm");__builder.OpenElement(661, "label");
        __builder.AddContent(662, T("advplace_y_label"));
        __builder.CloseElement();__builder.AddMarkupContent(663, "\n            ");__builder.OpenElement(664, "input");
        __builder.AddAttribute(665, "type", "number");
        __builder.AddAttribute(666, "step", "1");
        __builder.AddAttribute(667, "min", "0");
        // For extra speakers too, Y runs along the room's length.
        __builder.AddAttribute(668, "max", InRoom(Room.LengthCmSafe()));
        __builder.AddAttribute(669, "value", Room.Placement.SpeakerPositionCm(spkIdx).YCm);
        // Host.OnExtraSpeakerCoordChanged receives 'y' for this axis.
        __builder.AddAttribute(670, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'y', e)));
        __builder.CloseElement();
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(671, "input");
        __builder.AddAttribute(672, "type", "range");
        __builder.AddAttribute(673, "class", "pos-slider");
        __builder.AddAttribute(674, "min", "0");
        __builder.AddAttribute(675, "max", Room.LengthCmSafe());
        __builder.AddAttribute(676, "step", "1");
        __builder.AddAttribute(677, "value", Room.Placement.SpeakerPositionCm(spkIdx).YCm);
        __builder.AddAttribute(678, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'y', e)));
        __builder.CloseElement();
            }        __builder.CloseElement();__builder.AddMarkupContent(679, "\n        ");__builder.OpenElement(680, "div");
        __builder.AddAttribute(681, "class", "field");
        __builder.AddAttribute(682, "data-unit", "cm");__builder.OpenElement(683, "label");
        __builder.AddContent(684, T("advplace_z_label"));
        __builder.CloseElement();__builder.AddMarkupContent(685, "\n            ");__builder.OpenElement(686, "input");
        __builder.AddAttribute(687, "type", "number");
        __builder.AddAttribute(688, "step", "1");
        __builder.AddAttribute(689, "min", "0");
        // Z for speaker N is capped with InRoom applied to HeightCmSafe().
        __builder.AddAttribute(690, "max", InRoom(Room.HeightCmSafe()));
        __builder.AddAttribute(691, "value", Room.Placement.SpeakerPositionCm(spkIdx).ZCm);
        // Extra speakers report Z through OnExtraSpeakerCoordChanged with 'z', not through
        // OnHeightFieldChanged as speaker 1 does.
        __builder.AddAttribute(692, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'z', e)));
        __builder.CloseElement();
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(693, "input");
        __builder.AddAttribute(694, "type", "range");
        __builder.AddAttribute(695, "class", "pos-slider");
        __builder.AddAttribute(696, "min", "0");
        __builder.AddAttribute(697, "max", Room.HeightCmSafe());
        __builder.AddAttribute(698, "step", "1");
        __builder.AddAttribute(699, "value", Room.Placement.SpeakerPositionCm(spkIdx).ZCm);
        __builder.AddAttribute(700, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnExtraSpeakerCoordChanged(spkIdx, 'z', e)));
        __builder.CloseElement();
            }        __builder.CloseElement();
            // The listener distance shows for extra speakers under the same outside-Full rule as
            // for speaker 1.
            if (Mode != RoomCalculationMode.Full)
            {__builder.OpenElement(701, "div");
        __builder.AddAttribute(702, "class", "field");
        __builder.AddAttribute(703, "data-unit", "cm");__builder.OpenElement(704, "label");
        __builder.AddContent(705, T("advplace_listener_distance"));
        __builder.CloseElement();__builder.AddMarkupContent(706, "\n                ");__builder.OpenElement(707, "input");
        __builder.AddAttribute(708, "type", "number");
        __builder.AddAttribute(709, "step", "1");
        __builder.AddAttribute(710, "min", "10");
        // The distance shown is ListenerDistanceCm for this speaker, formatted by CmText.
        __builder.AddAttribute(711, "value", CmText(ListenerDistanceCm(spkIdx)));
        // The row's own index goes with the raw event to OnListenerDistanceChanged.
        __builder.AddAttribute(712, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnListenerDistanceChanged(spkIdx, e)));
        __builder.CloseElement();        __builder.CloseElement();
            }__builder.OpenElement(713, "div");
        // An extra speaker always shows its design picker, because this loop only runs when more
        // than one speaker is modelled.
        __builder.AddAttribute(714, "class", "field");__builder.OpenElement(715, "label");
        __builder.AddContent(716, T("advplace_speaker_design"));
        __builder.CloseElement();__builder.AddMarkupContent(717, "\n            ");__builder.OpenElement(718, "select");
        // The selected project comes from SpeakerDesignSelectValue with this speaker's one-based
        // index, the same argument speaker 1 passes as oneBasedIndex.
        __builder.AddAttribute(719, "value", SpeakerDesignSelectValue(spkIdx));
        // A new choice goes to OnSpeakerDesignChanged with the speaker's index.
        __builder.AddAttribute(720, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerDesignChanged(spkIdx, e)));
                for (var pi = 0; pi < Workspace.Projects.Count; pi++)
                {
                    var capturedPi = pi;
                    __builder.OpenElement(721, "option");
        // Option values are the same project indices used by speaker 1's picker.
        __builder.AddAttribute(722, "value", capturedPi);
        __builder.AddContent(723, DesignWorkspace.ProjectDisplayName(Workspace.Projects[capturedPi], capturedPi, Lang));
        __builder.CloseElement();
                }
                // Two closes end the select and its field.
                __builder.CloseElement();        __builder.CloseElement();
            // The delay field for extra speakers needs advanced options on. The loop already
            // guarantees more than one speaker.
            if (State.ShowAdvanced)
            {__builder.OpenElement(724, "div");
        __builder.AddAttribute(725, "class", "field");
        __builder.AddAttribute(726, "data-unit", "ms");__builder.OpenElement(727, "label");
        __builder.AddContent(728, T("advplace_speaker_delay"));
        __builder.CloseElement();__builder.AddMarkupContent(729, "\n            ");__builder.OpenElement(730, "input");
        __builder.AddAttribute(731, "type", "number");
        // The delay spinner moves in 0.1 ms steps, as speaker 1's does.
        __builder.AddAttribute(732, "step", "0.1");
        // The delay for speaker N is read through SpeakerDelayMsFor and written only through
        // OnSpeakerDelayChanged. No direct property binding is used.
        __builder.AddAttribute(733, "value", Room.Placement.SpeakerDelayMsFor(spkIdx));
        // The handler gets the speaker's index and the raw event and parses the value itself.
        __builder.AddAttribute(734, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerDelayChanged(spkIdx, e)));
        __builder.CloseElement();        __builder.CloseElement();
            }        __builder.CloseElement();
            // Each extra speaker's crossover controls need advanced options, as speaker 1's do.
            if (State.ShowAdvanced)
            {__builder.OpenElement(735, "label");__builder.OpenElement(736, "input");
        __builder.AddAttribute(737, "type", "checkbox");
        // The checkbox reads Enabled from SpeakerCrossoverFor(spkIdx), so each speaker keeps its
        // own crossover state.
        __builder.AddAttribute(738, "checked", Room.Placement.SpeakerCrossoverFor(spkIdx).Enabled);
        // OnSpeakerCrossoverEnabledChanged gets this speaker's index with the raw event.
        __builder.AddAttribute(739, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverEnabledChanged(spkIdx, e)));
        __builder.CloseElement();__builder.AddContent(740, " ");
        __builder.AddContent(741, T("advplace_speaker_xo_toggle"));
        // As for speaker 1, the help note comes after the closed label rather than inside it.
        __builder.CloseElement();__builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(742);
        __builder.AddComponentParameter(743, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(744, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("advplace_speaker_xo_help"))));
        __builder.CloseComponent();
                // The filter grid appears only while this speaker's crossover is enabled.
                if (Room.Placement.SpeakerCrossoverFor(spkIdx).Enabled)
                {__builder.OpenElement(745, "div");
        __builder.AddAttribute(746, "class", "grid");__builder.OpenElement(747, "div");
        __builder.AddAttribute(748, "class", "field");__builder.OpenElement(749, "label");
        __builder.AddContent(750, T("advplace_speaker_xo_hp"));
        __builder.CloseElement();__builder.AddMarkupContent(751, "\n                ");__builder.OpenElement(752, "input");
        __builder.AddAttribute(753, "type", "number");
        __builder.AddAttribute(754, "step", "1");
        __builder.AddAttribute(755, "min", "0");
        __builder.AddAttribute(756, "max", "20000");
        // Speaker N's high-pass frequency is limited to 0 to 20000 Hz by the input only.
        __builder.AddAttribute(757, "value", Room.Placement.SpeakerCrossoverFor(spkIdx).HighPassHz);
        // This is the same handler speaker 1 uses, called with this speaker's index and highPass
        // true.
        __builder.AddAttribute(758, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverFrequencyChanged(spkIdx, highPass: true, e)));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(759, "\n            ");__builder.OpenElement(760, "div");
        __builder.AddAttribute(761, "class", "field");__builder.OpenElement(762, "label");
        __builder.AddContent(763, T("advplace_speaker_xo_hp_slope"));
        __builder.CloseElement();__builder.AddMarkupContent(764, "\n                ");__builder.OpenElement(765, "select");
        __builder.AddAttribute(766, "value", Room.Placement.SpeakerCrossoverFor(spkIdx).HighPassSlopeDbPerOctave);
        __builder.AddAttribute(767, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverSlopeChanged(spkIdx, highPass: true, e)));
                    // The slope options come from the same shared list as speaker 1's selects.
                    foreach (var s in RoomSetupExtensions.CrossoverSlopeOptions)
                    {__builder.OpenElement(768, "option");
        __builder.AddAttribute(769, "value", s);
        __builder.AddContent(770, T("advplace_speaker_xo_slope_option", s));
        __builder.CloseElement();
                    }
                    __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(771, "\n            ");__builder.OpenElement(772, "div");
        __builder.AddAttribute(773, "class", "field");__builder.OpenElement(774, "label");
        __builder.AddContent(775, T("advplace_speaker_xo_lp"));
        __builder.CloseElement();__builder.AddMarkupContent(776, "\n                ");__builder.OpenElement(777, "input");
        __builder.AddAttribute(778, "type", "number");
        __builder.AddAttribute(779, "step", "1");
        __builder.AddAttribute(780, "min", "0");
        __builder.AddAttribute(781, "max", "20000");
        __builder.AddAttribute(782, "value", Room.Placement.SpeakerCrossoverFor(spkIdx).LowPassHz);
        // The low-pass frequency uses the same handler with highPass false and this speaker's
        // index.
        __builder.AddAttribute(783, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverFrequencyChanged(spkIdx, highPass: false, e)));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(784, "\n            ");__builder.OpenElement(785, "div");
        __builder.AddAttribute(786, "class", "field");__builder.OpenElement(787, "label");
        __builder.AddContent(788, T("advplace_speaker_xo_lp_slope"));
        __builder.CloseElement();__builder.AddMarkupContent(789, "\n                ");__builder.OpenElement(790, "select");
        __builder.AddAttribute(791, "value", Room.Placement.SpeakerCrossoverFor(spkIdx).LowPassSlopeDbPerOctave);
        __builder.AddAttribute(792, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnSpeakerCrossoverSlopeChanged(spkIdx, highPass: false, e)));
                    foreach (var s in RoomSetupExtensions.CrossoverSlopeOptions)
                    {__builder.OpenElement(793, "option");
        __builder.AddAttribute(794, "value", s);
        __builder.AddContent(795, T("advplace_speaker_xo_slope_option", s));
        __builder.CloseElement();
                    }
                    // Three closes end the low-pass select, its field and the filter grid.
                    __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                    // The inactive note appears under an enabled crossover whose settings filter
                    // nothing.
                    if (!Room.Placement.SpeakerCrossoverFor(spkIdx).FiltersAnything)
                    {__builder.OpenElement(796, "p");
        __builder.AddAttribute(797, "class", "help");
        __builder.AddContent(798, T("advplace_speaker_xo_inactive"));
        __builder.CloseElement();
                    }
                }
            }
            }
            // Aiming and directivity are offered only in Full mode.
            if (Mode == RoomCalculationMode.Full)
            {__builder.OpenElement(799, "div");
        // The aiming heading is a field block holding only its label.
        __builder.AddAttribute(800, "class", "field");__builder.OpenElement(801, "label");
        __builder.AddContent(802, T("advplace_aiming_label"));
        // Two closes end the label and the field. The aiming radios then open in a
        // room-shape-toggle group.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(803, "\n");__builder.OpenElement(804, "div");
        __builder.AddAttribute(805, "class", "room-shape-toggle");__builder.OpenElement(806, "label");__builder.OpenElement(807, "input");
        __builder.AddAttribute(808, "type", "radio");
        // All three radios share the name "speakerAiming", so the browser keeps only one of them
        // checked. Each handler ignores the event and passes its own fixed SpeakerAiming value.
        __builder.AddAttribute(809, "name", "speakerAiming");
        // Omnidirectional is checked when Room.Placement.Aiming holds that value.
        __builder.AddAttribute(810, "checked", Room.Placement.Aiming == SpeakerAiming.Omnidirectional);
        __builder.AddAttribute(811, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnSpeakerAimingChanged(SpeakerAiming.Omnidirectional)));
        __builder.CloseElement();__builder.AddContent(812, " ");
        __builder.AddContent(813, T("advplace_aiming_omni"));
        __builder.CloseElement();__builder.AddMarkupContent(814, "\n    ");__builder.OpenElement(815, "label");__builder.OpenElement(816, "input");
        __builder.AddAttribute(817, "type", "radio");
        __builder.AddAttribute(818, "name", "speakerAiming");
        // StraightAhead is the second choice.
        __builder.AddAttribute(819, "checked", Room.Placement.Aiming == SpeakerAiming.StraightAhead);
        __builder.AddAttribute(820, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnSpeakerAimingChanged(SpeakerAiming.StraightAhead)));
        __builder.CloseElement();__builder.AddContent(821, " ");
        __builder.AddContent(822, T("advplace_aiming_ahead"));
        __builder.CloseElement();__builder.AddMarkupContent(823, "\n    ");__builder.OpenElement(824, "label");__builder.OpenElement(825, "input");
        __builder.AddAttribute(826, "type", "radio");
        __builder.AddAttribute(827, "name", "speakerAiming");
        // TowardListener is the third choice. Since Aiming holds one value, at most one of the
        // three checked tests is true.
        __builder.AddAttribute(828, "checked", Room.Placement.Aiming == SpeakerAiming.TowardListener);
        __builder.AddAttribute(829, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => OnSpeakerAimingChanged(SpeakerAiming.TowardListener)));
        __builder.CloseElement();__builder.AddContent(830, " ");
        __builder.AddContent(831, T("advplace_aiming_toward"));
        // Two closes end the last label and the aiming group.
        __builder.CloseElement();        __builder.CloseElement();
            // The directivity controls appear only with advanced options on, inside Full mode.
            if (State.ShowAdvanced)
            {__builder.OpenElement(832, "div");
        // The directivity field holds a label with its help note inside it.
        __builder.AddAttribute(833, "class", "field");__builder.OpenElement(834, "label");
        __builder.AddContent(835, T("directivity_label"));
        __builder.OpenComponent<SpeakerBoxDesigner.Shared.HelpNote>(836);
        __builder.AddComponentParameter(837, "Lang", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Lang)));
        __builder.AddComponentParameter(838, "Text", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(T("directivity_help"))));
        // CurrentDirectivity is read once into a local, so the usability check and the summary see
        // the same object during this render.
        __builder.CloseComponent();        __builder.CloseElement();        __builder.CloseElement();var directivity = CurrentDirectivity;
            // The summary and the remove button show only for directivity data that is present and
            // usable. Unusable data shows neither.
            if (directivity is not null && directivity.IsUsable)
            {__builder.OpenElement(839, "p");
        // The summary paragraph also holds the remove button, placed after a space.
        __builder.AddAttribute(840, "class", "help");
        // DirectivitySummary receives the same object that passed the usability check.
        __builder.AddContent(841, DirectivitySummary(directivity));
        __builder.AddContent(842, " ");__builder.OpenElement(843, "button");
        __builder.AddAttribute(844, "class", "secondary");
        __builder.AddAttribute(845, "type", "button");
        // RemoveDirectivity is wired as a method group on this card.
        __builder.AddAttribute(846, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RemoveDirectivity));
        __builder.AddContent(847, T("directivity_remove"));
        // Two closes end the remove button and the summary paragraph.
        __builder.CloseElement();        __builder.CloseElement();
                // The warning appears when usable directivity data is loaded while aiming is
                // omnidirectional.
                if (Room.Placement.Aiming == SpeakerAiming.Omnidirectional)
                {__builder.OpenElement(848, "p");
        // The omnidirectional note is a warning paragraph placed under the summary.
        __builder.AddAttribute(849, "class", "warning");
        __builder.AddContent(850, T("directivity_omni_note"));
        __builder.CloseElement();
                }
            }__builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(851);
        // Several files may be chosen at once. The accept list only filters the file picker, so
        // OnDirectivityFilesSelected can still receive other file types.
        __builder.AddComponentParameter(852, "OnChange", (object?)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, OnDirectivityFilesSelected))));
        // InputFile passes parameters it does not declare, such as multiple, accept and
        // aria-label, on to its input element as attributes. That is how these settings reach the
        // browser.
        __builder.AddComponentParameter(853, "multiple", (object?)(true));
        __builder.AddComponentParameter(854, "accept", (object?)(".frd,.txt,.csv,.dat,.mdat"));
        // The file input reuses directivity_label as its accessible name, the same text as the
        // field's label.
        __builder.AddComponentParameter(855, "aria-label", (object?)(T("directivity_label")));
        __builder.CloseComponent();
            // Import status is shown only when non-empty, and an empty status clears the warning.
            if (!string.IsNullOrEmpty(_directivityStatus))
            {__builder.OpenElement(856, "p");
        // The status always uses the warning class, whatever it says.
        __builder.AddAttribute(857, "class", "warning");
        __builder.AddContent(858, _directivityStatus);
        __builder.CloseElement();
            }
            }
            }
            // This close ends the speakers body opened when the section is expanded.
            __builder.CloseElement();
            }

        
        // The listener position exists only in Full mode. In the other modes each speaker's
        // listener distance stands in for it.
        if (Mode == RoomCalculationMode.Full)
        {__builder.OpenElement(859, "div");
        // The listener header uses the room_listener key in all four places, like the other
        // section headers.
        __builder.AddAttribute(860, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_listener") ? "" : " subgroup-open"));
        __builder.AddAttribute(861, "tabindex", "0");
        __builder.AddAttribute(862, "role", "button");
        __builder.AddAttribute(863, "aria-expanded", !Host.IsCollapsed("room_listener") ? "true" : "false");
        __builder.AddAttribute(864, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_listener")));__builder.OpenElement(865, "h2");
        __builder.AddContent(866, T("room_group_listener"));
        __builder.CloseElement();__builder.AddMarkupContent(867, "\n    ");__builder.OpenElement(868, "span");
        __builder.AddAttribute(869, "class", "collapse-icon");
        __builder.AddContent(870, Host.IsCollapsed("room_listener") ? "▸" : "▾");
        __builder.CloseElement();        __builder.CloseElement();
            // While collapsed, the listener body is not built at all.
            if (!Host.IsCollapsed("room_listener"))
            {__builder.OpenElement(871, "div");
        // The body holds one grid with X, Y and Z fields, each with a number box and a slider.
        __builder.AddAttribute(872, "class", "subgroup-body");__builder.OpenElement(873, "div");
        __builder.AddAttribute(874, "class", "grid");__builder.OpenElement(875, "div");
        __builder.AddAttribute(876, "class", "field");
        __builder.AddAttribute(877, "data-unit", "cm");__builder.OpenElement(878, "label");
        __builder.AddContent(879, T("advplace_x_label"));
        __builder.CloseElement();__builder.AddMarkupContent(880, "\n        ");__builder.OpenElement(881, "input");
        __builder.AddAttribute(882, "type", "number");
        __builder.AddAttribute(883, "step", "1");
        __builder.AddAttribute(884, "min", "0");
        // The listener inputs cap at the raw room size, unlike the speaker number boxes, which go
        // through InRoom.
        __builder.AddAttribute(885, "max", Room.WidthCmSafe());
        // The listener's X is Room.Placement.ListenerXCm, bound with the invariant culture.
        __builder.AddAttribute(886, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerXCm, System.Globalization.CultureInfo.InvariantCulture));
        // X changes go to Host.OnListenerPositionChanged.
        __builder.AddAttribute(887, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerXCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnListenerPositionChanged); }, value: Room.Placement.ListenerXCm), Room.Placement.ListenerXCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // The listener slider has no Mode check, because this whole section is already Full-only.
        __builder.CloseElement();__builder.AddMarkupContent(888, "\n        ");__builder.OpenElement(889, "input");
        __builder.AddAttribute(890, "type", "range");
        __builder.AddAttribute(891, "class", "pos-slider");
        __builder.AddAttribute(892, "min", "0");
        // The slider ends at WidthCmSafe(), the same limit as the number box.
        __builder.AddAttribute(893, "max", Room.WidthCmSafe());
        __builder.AddAttribute(894, "step", "1");
        // The slider value uses the current culture, like the speaker sliders do.
        __builder.AddAttribute(895, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerXCm));
        __builder.AddAttribute(896, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerXCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnListenerPositionChanged); }, value: Room.Placement.ListenerXCm), Room.Placement.ListenerXCm));
        __builder.SetUpdatesAttributeName("value");
        // Two closes end the X slider and its field, and Y opens next.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(897, "\n    ");__builder.OpenElement(898, "div");
        __builder.AddAttribute(899, "class", "field");
        __builder.AddAttribute(900, "data-unit", "cm");__builder.OpenElement(901, "label");
        __builder.AddContent(902, T("advplace_y_label"));
        __builder.CloseElement();__builder.AddMarkupContent(903, "\n        ");__builder.OpenElement(904, "input");
        __builder.AddAttribute(905, "type", "number");
        __builder.AddAttribute(906, "step", "1");
        __builder.AddAttribute(907, "min", "0");
        // The listener's Y is capped by LengthCmSafe(), so it uses the same axes as the speakers.
        __builder.AddAttribute(908, "max", Room.LengthCmSafe());
        __builder.AddAttribute(909, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerYCm, System.Globalization.CultureInfo.InvariantCulture));
        // Y changes also go to Host.OnListenerPositionChanged.
        __builder.AddAttribute(910, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerYCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnListenerPositionChanged); }, value: Room.Placement.ListenerYCm), Room.Placement.ListenerYCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();__builder.AddMarkupContent(911, "\n        ");__builder.OpenElement(912, "input");
        __builder.AddAttribute(913, "type", "range");
        __builder.AddAttribute(914, "class", "pos-slider");
        __builder.AddAttribute(915, "min", "0");
        __builder.AddAttribute(916, "max", Room.LengthCmSafe());
        __builder.AddAttribute(917, "step", "1");
        __builder.AddAttribute(918, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerYCm));
        __builder.AddAttribute(919, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerYCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnListenerPositionChanged); }, value: Room.Placement.ListenerYCm), Room.Placement.ListenerYCm));
        __builder.SetUpdatesAttributeName("value");
        // The Z field completes the listener's three coordinates.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(920, "\n    ");__builder.OpenElement(921, "div");
        __builder.AddAttribute(922, "class", "field");
        __builder.AddAttribute(923, "data-unit", "cm");__builder.OpenElement(924, "label");
        __builder.AddContent(925, T("advplace_z_label"));
        __builder.CloseElement();__builder.AddMarkupContent(926, "\n        ");__builder.OpenElement(927, "input");
        __builder.AddAttribute(928, "type", "number");
        __builder.AddAttribute(929, "step", "1");
        __builder.AddAttribute(930, "min", "0");
        // The listener's height is capped by HeightCmSafe().
        __builder.AddAttribute(931, "max", Room.HeightCmSafe());
        __builder.AddAttribute(932, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerZCm, System.Globalization.CultureInfo.InvariantCulture));
        // X and Y report through OnListenerPositionChanged, but Z goes through
        // OnHeightFieldChanged like the speaker heights.
        __builder.AddAttribute(933, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.ListenerZCm), Room.Placement.ListenerZCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();__builder.AddMarkupContent(934, "\n        ");__builder.OpenElement(935, "input");
        __builder.AddAttribute(936, "type", "range");
        __builder.AddAttribute(937, "class", "pos-slider");
        __builder.AddAttribute(938, "min", "0");
        __builder.AddAttribute(939, "max", Room.HeightCmSafe());
        __builder.AddAttribute(940, "step", "1");
        __builder.AddAttribute(941, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.ListenerZCm));
        // The Z slider takes the same OnHeightFieldChanged path as the Z box.
        __builder.AddAttribute(942, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.ListenerZCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnHeightFieldChanged); }, value: Room.Placement.ListenerZCm), Room.Placement.ListenerZCm));
        __builder.SetUpdatesAttributeName("value");
        // Four closes end the Z slider, its field, the grid and the listener body.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
            }
        }

        
        // Surfaces are edited only in Full mode, where walls follow the footprint polygon edges.
        if (Mode == RoomCalculationMode.Full)
        {__builder.OpenElement(943, "div");
        // The surfaces header uses the room_surfaces key in all four places.
        __builder.AddAttribute(944, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_surfaces") ? "" : " subgroup-open"));
        __builder.AddAttribute(945, "tabindex", "0");
        __builder.AddAttribute(946, "role", "button");
        __builder.AddAttribute(947, "aria-expanded", !Host.IsCollapsed("room_surfaces") ? "true" : "false");
        __builder.AddAttribute(948, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_surfaces")));__builder.OpenElement(949, "h2");
        __builder.AddContent(950, T("room_group_surfaces"));
        __builder.CloseElement();__builder.AddMarkupContent(951, "\n    ");__builder.OpenElement(952, "span");
        __builder.AddAttribute(953, "class", "collapse-icon");
        __builder.AddContent(954, Host.IsCollapsed("room_surfaces") ? "▸" : "▾");
        __builder.CloseElement();        __builder.CloseElement();
            // While collapsed, no surface rows are built.
            if (!Host.IsCollapsed("room_surfaces"))
            {__builder.OpenElement(955, "div");
        // The body starts with a row for the frequency-dependent absorption toggle.
        __builder.AddAttribute(956, "class", "subgroup-body");__builder.OpenElement(957, "div");
        __builder.AddAttribute(958, "class", "row");__builder.OpenElement(959, "label");__builder.OpenElement(960, "input");
        __builder.AddAttribute(961, "type", "checkbox");
        // The toggle shows UseFrequencyDependentAbsorption, the flag that reveals the material
        // pickers for the walls, the floor and the ceiling.
        __builder.AddAttribute(962, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.UseFrequencyDependentAbsorption));
        // The flag is stored and then reported with the general placement callback.
        __builder.AddAttribute(963, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.UseFrequencyDependentAbsorption = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.UseFrequencyDependentAbsorption), Room.Placement.UseFrequencyDependentAbsorption));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(964, " ");
        __builder.AddContent(965, T("advplace_freq_absorption_toggle"));
        // Two closes end the toggle's label and row.
        __builder.CloseElement();        __builder.CloseElement();
                // The material-based note and the per-surface material pickers appear only when
                // frequency-dependent absorption is on. Reflectivity percentages are always
                // editable.
                if (Room.Placement.UseFrequencyDependentAbsorption)
                {__builder.OpenElement(966, "p");
        __builder.AddAttribute(967, "class", "help");
        __builder.AddContent(968, T("room_absorption_reflectivity_note"));
        __builder.CloseElement();
                }
                // Edges come from Room.RoomGain.Polygon, one for each vertex, so a polygon with 5
                // corners gives 5 wall rows.
                for (var ei = 0; ei < Room.RoomGain.Polygon.Vertices.Count; ei++)
                {
                    // Per-iteration copy so each edge row's handlers act on their own edge and not
                    // on the loop's final value.
                    var capturedIdx = ei;
                    // v is the start vertex of this edge.
                    var v = Room.RoomGain.Polygon.Vertices[capturedIdx];
                    // Edge i runs from vertex i to vertex i + 1, and the modulo wraps the last
                    // edge back to vertex 0 so the polygon closes. With 4 vertices, edge 3 joins
                    // vertex 3 to vertex 0. When Count is 0 the loop body never runs, so the
                    // modulo is never taken by zero.
                    var next = Room.RoomGain.Polygon.Vertices[(capturedIdx + 1) % Room.RoomGain.Polygon.Vertices.Count];
                    // Straight-line edge length in metres from coordinates in centimetres. From
                    // (0, 0) to (300, 400) the distance is 500 cm, which gives 5.00 m.
                    var lengthM = Math.Sqrt(Math.Pow(v.XCm - next.XCm, 2) + Math.Pow(v.YCm - next.YCm, 2)) / 100.0;__builder.OpenElement(969, "div");
        // Each wall gets a boundary-row, like the corner rows do.
        __builder.AddAttribute(970, "class", "boundary-row");__builder.OpenElement(971, "div");
        __builder.AddAttribute(972, "class", "boundary-row-toggle");
        // RoomEdgeLabel gives the caption for edge capturedIdx.
        __builder.AddContent(973, RoomEdgeLabel(capturedIdx));
        __builder.CloseElement();
            // The edge-length input shows only while _showGeometry is on, the same switch that
            // shows the corner inputs.
            if (_showGeometry)
            {__builder.OpenElement(974, "div");
        __builder.AddAttribute(975, "class", "field");__builder.OpenElement(976, "label");
        __builder.AddContent(977, T("roomshape_edge_length_label"));
        __builder.CloseElement();__builder.AddMarkupContent(978, "\n                ");__builder.OpenElement(979, "input");
        __builder.AddAttribute(980, "type", "number");
        // A step of 0.01 equals one centimetre, since the value is in metres.
        __builder.AddAttribute(981, "step", "0.01");
        __builder.AddAttribute(982, "min", "0.1");
        // min 0.1 and max 100 limit the browser input to between 10 cm and 100 m.
        __builder.AddAttribute(983, "max", "100");
        // The edge length is shown in metres with two decimals and the invariant '.' separator. It
        // is derived from the vertices on every render, not stored.
        __builder.AddAttribute(984, "value", lengthM.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        // Edge-length changes go to Host.OnPolygonEdgeLengthChanged with the edge index and the
        // raw event, whereas the card handles corner changes itself.
        __builder.AddAttribute(985, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Host.OnPolygonEdgeLengthChanged(capturedIdx, e)));
        // Uses the same rebuild-by-key scheme as the corner inputs. A new
        // Host.PolygonEdgeLengthFixups value replaces every edge-length input, so a typed length
        // that did not stick is replaced by the length recomputed from the vertices.
        __builder.SetKey((capturedIdx, Host.PolygonEdgeLengthFixups));
        // Two closes end the edge-length input and its field.
        __builder.CloseElement();        __builder.CloseElement();
            }__builder.OpenElement(986, "div");
        // The reflectivity field appears in every wall row, whatever the geometry toggle is set
        // to.
        __builder.AddAttribute(987, "class", "field");
        __builder.AddAttribute(988, "data-unit", "%");__builder.OpenElement(989, "label");
        __builder.AddContent(990, T("room_reflectivity_label"));
        __builder.CloseElement();__builder.AddMarkupContent(991, "\n                ");__builder.OpenElement(992, "input");
        __builder.AddAttribute(993, "type", "number");
        __builder.AddAttribute(994, "step", "1");
        __builder.AddAttribute(995, "min", "0");
        __builder.AddAttribute(996, "max", "100");
        // Reflectivity is a per-edge percentage from 0 to 100, read through EdgeSurface(index) and
        // written by OnPolygonEdgeReflectivityChanged.
        __builder.AddAttribute(997, "value", Room.RoomGain.Polygon.EdgeSurface(capturedIdx).ReflectivityPercent);
        // OnPolygonEdgeReflectivityChanged gets the edge index and the raw event.
        __builder.AddAttribute(998, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnPolygonEdgeReflectivityChanged(capturedIdx, e)));
        __builder.CloseElement();        __builder.CloseElement();
                    // This wall's material picker needs frequency-dependent absorption on.
                    if (Room.Placement.UseFrequencyDependentAbsorption)
                    {__builder.OpenElement(999, "div");
        __builder.AddAttribute(1000, "class", "field");__builder.OpenElement(1001, "label");
        __builder.AddContent(1002, T("room_material_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1003, "\n                ");__builder.OpenElement(1004, "select");
        // The select value is set one way from the edge's material, and OnEdgeMaterialChanged
        // parses the change.
        __builder.AddAttribute(1005, "value", Room.RoomGain.Polygon.EdgeSurface(capturedIdx).Material);
        // The handler gets the edge index and the raw event, and the first option opens in the
        // same step.
        __builder.AddAttribute(1006, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnEdgeMaterialChanged(capturedIdx, e)));__builder.OpenElement(1007, "option");
        // None comes first in the list.
        __builder.AddAttribute(1008, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.None);
        __builder.AddContent(1009, T("material_none"));
        __builder.CloseElement();__builder.AddMarkupContent(1010, "\n                    ");__builder.OpenElement(1011, "option");
        // Five materials follow None in a fixed order. The floor and ceiling pickers list the same
        // six values in the same order.
        __builder.AddAttribute(1012, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.MineralWool);
        __builder.AddContent(1013, T("material_mineral_wool"));
        __builder.CloseElement();__builder.AddMarkupContent(1014, "\n                    ");__builder.OpenElement(1015, "option");
        __builder.AddAttribute(1016, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.AcousticFoam);
        __builder.AddContent(1017, T("material_acoustic_foam"));
        __builder.CloseElement();__builder.AddMarkupContent(1018, "\n                    ");__builder.OpenElement(1019, "option");
        __builder.AddAttribute(1020, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.HeavyCurtain);
        __builder.AddContent(1021, T("material_heavy_curtain"));
        __builder.CloseElement();__builder.AddMarkupContent(1022, "\n                    ");__builder.OpenElement(1023, "option");
        __builder.AddAttribute(1024, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.Carpet);
        __builder.AddContent(1025, T("material_carpet"));
        __builder.CloseElement();__builder.AddMarkupContent(1026, "\n                    ");__builder.OpenElement(1027, "option");
        __builder.AddAttribute(1028, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.FiberglassBatt);
        __builder.AddContent(1029, T("material_fiberglass_batt"));
        // Three closes end the last option, the select and the material field.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                    // Thickness is asked for only when a material other than None is chosen. With
                    // None, any stored thickness stays but is not shown.
                    if (Room.RoomGain.Polygon.EdgeSurface(capturedIdx).Material != SpeakerBoxDesigner.Models.AbsorbentMaterial.None)
                    {__builder.OpenElement(1030, "div");
        __builder.AddAttribute(1031, "class", "field");
        __builder.AddAttribute(1032, "data-unit", "cm");__builder.OpenElement(1033, "label");
        __builder.AddContent(1034, T("room_thickness_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1035, "\n                ");__builder.OpenElement(1036, "input");
        __builder.AddAttribute(1037, "type", "number");
        // Thickness moves in half-centimetre steps, and the spinner cannot go below 0.
        __builder.AddAttribute(1038, "step", "0.5");
        __builder.AddAttribute(1039, "min", "0");
        // The thickness is read from the edge's surface and passed as a raw number.
        __builder.AddAttribute(1040, "value", Room.RoomGain.Polygon.EdgeSurface(capturedIdx).ThicknessCm);
        // OnEdgeThicknessChanged parses the new thickness for this edge.
        __builder.AddAttribute(1041, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnEdgeThicknessChanged(capturedIdx, e)));
        __builder.CloseElement();        __builder.CloseElement();
                    }
                    }
        // This close ends the wall's boundary row.
        __builder.CloseElement();
                }__builder.OpenElement(1042, "div");
        // After the wall rows, the floor gets its own boundary row.
        __builder.AddAttribute(1043, "class", "boundary-row");__builder.OpenElement(1044, "div");
        __builder.AddAttribute(1045, "class", "boundary-row-toggle");
        // room_floor gives the floor row's caption.
        __builder.AddContent(1046, T("room_floor"));
        __builder.CloseElement();__builder.AddMarkupContent(1047, "\n    ");__builder.OpenElement(1048, "div");
        __builder.AddAttribute(1049, "class", "field");
        __builder.AddAttribute(1050, "data-unit", "%");__builder.OpenElement(1051, "label");
        __builder.AddContent(1052, T("room_reflectivity_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1053, "\n        ");__builder.OpenElement(1054, "input");
        __builder.AddAttribute(1055, "type", "number");
        __builder.AddAttribute(1056, "step", "1");
        __builder.AddAttribute(1057, "min", "0");
        __builder.AddAttribute(1058, "max", "100");
        // Floor reflectivity is Room.Placement.FloorReflectivityPercent, a single value not tied
        // to the polygon.
        __builder.AddAttribute(1059, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.FloorReflectivityPercent, System.Globalization.CultureInfo.InvariantCulture));
        // Floor reflectivity is stored and then reported with the general placement callback.
        __builder.AddAttribute(1060, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.FloorReflectivityPercent = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.FloorReflectivityPercent), Room.Placement.FloorReflectivityPercent, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Two closes end the floor reflectivity input and its field.
        __builder.CloseElement();        __builder.CloseElement();
            // The floor material picker needs frequency-dependent absorption on, as the wall
            // pickers do.
            if (Room.Placement.UseFrequencyDependentAbsorption)
            {__builder.OpenElement(1061, "div");
        __builder.AddAttribute(1062, "class", "field");__builder.OpenElement(1063, "label");
        __builder.AddContent(1064, T("room_material_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1065, "\n        ");__builder.OpenElement(1066, "select");
        // FloorMaterial is shown by its member name, which matches the option values.
        __builder.AddAttribute(1067, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.FloorMaterial));
        // The binder parses the chosen option back into AbsorbentMaterial and then calls the
        // general placement callback.
        __builder.AddAttribute(1068, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<SpeakerBoxDesigner.Models.AbsorbentMaterial>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.FloorMaterial = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.FloorMaterial), Room.Placement.FloorMaterial));
        __builder.SetUpdatesAttributeName("value");__builder.OpenElement(1069, "option");
        __builder.AddAttribute(1070, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.None);
        __builder.AddContent(1071, T("material_none"));
        __builder.CloseElement();__builder.AddMarkupContent(1072, "\n            ");__builder.OpenElement(1073, "option");
        __builder.AddAttribute(1074, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.MineralWool);
        __builder.AddContent(1075, T("material_mineral_wool"));
        __builder.CloseElement();__builder.AddMarkupContent(1076, "\n            ");__builder.OpenElement(1077, "option");
        __builder.AddAttribute(1078, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.AcousticFoam);
        __builder.AddContent(1079, T("material_acoustic_foam"));
        __builder.CloseElement();__builder.AddMarkupContent(1080, "\n            ");__builder.OpenElement(1081, "option");
        __builder.AddAttribute(1082, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.HeavyCurtain);
        __builder.AddContent(1083, T("material_heavy_curtain"));
        __builder.CloseElement();__builder.AddMarkupContent(1084, "\n            ");__builder.OpenElement(1085, "option");
        __builder.AddAttribute(1086, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.Carpet);
        __builder.AddContent(1087, T("material_carpet"));
        __builder.CloseElement();__builder.AddMarkupContent(1088, "\n            ");__builder.OpenElement(1089, "option");
        __builder.AddAttribute(1090, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.FiberglassBatt);
        __builder.AddContent(1091, T("material_fiberglass_batt"));
        // Three closes end the last option, the select and the floor material field.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                // As for the walls, floor thickness appears only for a real material.
                if (Room.Placement.FloorMaterial != SpeakerBoxDesigner.Models.AbsorbentMaterial.None)
                {__builder.OpenElement(1092, "div");
        __builder.AddAttribute(1093, "class", "field");
        __builder.AddAttribute(1094, "data-unit", "cm");__builder.OpenElement(1095, "label");
        __builder.AddContent(1096, T("room_thickness_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1097, "\n        ");__builder.OpenElement(1098, "input");
        __builder.AddAttribute(1099, "type", "number");
        __builder.AddAttribute(1100, "step", "0.5");
        __builder.AddAttribute(1101, "min", "0");
        // Floor thickness is bound both ways with the invariant culture.
        __builder.AddAttribute(1102, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.FloorThicknessCm, System.Globalization.CultureInfo.InvariantCulture));
        // A new floor thickness is reported with the general placement callback.
        __builder.AddAttribute(1103, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.FloorThicknessCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.FloorThicknessCm), Room.Placement.FloorThicknessCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();
                }
            }
            // This close ends the floor row, and the ceiling row opens with the same structure.
            __builder.CloseElement();__builder.AddMarkupContent(1104, "\n");__builder.OpenElement(1105, "div");
        __builder.AddAttribute(1106, "class", "boundary-row");__builder.OpenElement(1107, "div");
        __builder.AddAttribute(1108, "class", "boundary-row-toggle");
        // room_ceiling gives the ceiling row's caption.
        __builder.AddContent(1109, T("room_ceiling"));
        __builder.CloseElement();__builder.AddMarkupContent(1110, "\n    ");__builder.OpenElement(1111, "div");
        __builder.AddAttribute(1112, "class", "field");
        __builder.AddAttribute(1113, "data-unit", "%");__builder.OpenElement(1114, "label");
        __builder.AddContent(1115, T("room_reflectivity_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1116, "\n        ");__builder.OpenElement(1117, "input");
        __builder.AddAttribute(1118, "type", "number");
        __builder.AddAttribute(1119, "step", "1");
        __builder.AddAttribute(1120, "min", "0");
        __builder.AddAttribute(1121, "max", "100");
        __builder.AddAttribute(1122, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.CeilingReflectivityPercent, System.Globalization.CultureInfo.InvariantCulture));
        // Ceiling reflectivity is bound to CeilingReflectivityPercent and reported the same way as
        // the floor's.
        __builder.AddAttribute(1123, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.CeilingReflectivityPercent = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.CeilingReflectivityPercent), Room.Placement.CeilingReflectivityPercent, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();
            // The ceiling material picker follows the same absorption switch.
            if (Room.Placement.UseFrequencyDependentAbsorption)
            {__builder.OpenElement(1124, "div");
        __builder.AddAttribute(1125, "class", "field");__builder.OpenElement(1126, "label");
        __builder.AddContent(1127, T("room_material_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1128, "\n        ");__builder.OpenElement(1129, "select");
        __builder.AddAttribute(1130, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.CeilingMaterial));
        // The ceiling material binder parses into AbsorbentMaterial and then calls the general
        // placement callback.
        __builder.AddAttribute(1131, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<SpeakerBoxDesigner.Models.AbsorbentMaterial>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.CeilingMaterial = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.CeilingMaterial), Room.Placement.CeilingMaterial));
        __builder.SetUpdatesAttributeName("value");__builder.OpenElement(1132, "option");
        __builder.AddAttribute(1133, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.None);
        __builder.AddContent(1134, T("material_none"));
        __builder.CloseElement();__builder.AddMarkupContent(1135, "\n            ");__builder.OpenElement(1136, "option");
        __builder.AddAttribute(1137, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.MineralWool);
        __builder.AddContent(1138, T("material_mineral_wool"));
        __builder.CloseElement();__builder.AddMarkupContent(1139, "\n            ");__builder.OpenElement(1140, "option");
        __builder.AddAttribute(1141, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.AcousticFoam);
        __builder.AddContent(1142, T("material_acoustic_foam"));
        __builder.CloseElement();__builder.AddMarkupContent(1143, "\n            ");__builder.OpenElement(1144, "option");
        __builder.AddAttribute(1145, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.HeavyCurtain);
        __builder.AddContent(1146, T("material_heavy_curtain"));
        __builder.CloseElement();__builder.AddMarkupContent(1147, "\n            ");__builder.OpenElement(1148, "option");
        __builder.AddAttribute(1149, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.Carpet);
        __builder.AddContent(1150, T("material_carpet"));
        __builder.CloseElement();__builder.AddMarkupContent(1151, "\n            ");__builder.OpenElement(1152, "option");
        __builder.AddAttribute(1153, "value", SpeakerBoxDesigner.Models.AbsorbentMaterial.FiberglassBatt);
        __builder.AddContent(1154, T("material_fiberglass_batt"));
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
                // Ceiling thickness follows the same rule.
                if (Room.Placement.CeilingMaterial != SpeakerBoxDesigner.Models.AbsorbentMaterial.None)
                {__builder.OpenElement(1155, "div");
        __builder.AddAttribute(1156, "class", "field");
        __builder.AddAttribute(1157, "data-unit", "cm");__builder.OpenElement(1158, "label");
        __builder.AddContent(1159, T("room_thickness_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1160, "\n        ");__builder.OpenElement(1161, "input");
        __builder.AddAttribute(1162, "type", "number");
        __builder.AddAttribute(1163, "step", "0.5");
        __builder.AddAttribute(1164, "min", "0");
        // Ceiling thickness uses the same half-centimetre steps as the floor's.
        __builder.AddAttribute(1165, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.CeilingThicknessCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(1166, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.CeilingThicknessCm = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.CeilingThicknessCm), Room.Placement.CeilingThicknessCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();
                }
            }
            // This close ends the ceiling row.
            __builder.CloseElement();
            // This close ends the surfaces body.
            __builder.CloseElement();
            }
        }

        
        // Calculation options are shown in every mode, including None.
        __builder.OpenElement(1167, "div");
        // The calculation header uses the room_calc key in all four places.
        __builder.AddAttribute(1168, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_calc") ? "" : " subgroup-open"));
        __builder.AddAttribute(1169, "tabindex", "0");
        __builder.AddAttribute(1170, "role", "button");
        __builder.AddAttribute(1171, "aria-expanded", !Host.IsCollapsed("room_calc") ? "true" : "false");
        __builder.AddAttribute(1172, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_calc")));__builder.OpenElement(1173, "h2");
        __builder.AddContent(1174, T("room_group_calc"));
        __builder.CloseElement();__builder.AddMarkupContent(1175, "\n    ");__builder.OpenElement(1176, "span");
        __builder.AddAttribute(1177, "class", "collapse-icon");
        __builder.AddContent(1178, Host.IsCollapsed("room_calc") ? "▸" : "▾");
        __builder.CloseElement();        __builder.CloseElement();
            // This is the body of the calculation options, so it shows only while "room_calc" is
            // expanded.
            if (!Host.IsCollapsed("room_calc"))
            {__builder.OpenElement(1179, "div");
        // The body opens with a row for the high-resolution sweep toggle.
        __builder.AddAttribute(1180, "class", "subgroup-body");__builder.OpenElement(1181, "div");
        __builder.AddAttribute(1182, "class", "row");__builder.OpenElement(1183, "label");__builder.OpenElement(1184, "input");
        __builder.AddAttribute(1185, "type", "checkbox");
        // The toggle shows Room.RoomGain.HighResolutionSweep.
        __builder.AddAttribute(1186, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.HighResolutionSweep));
        // The flag is stored and then reported with the general placement callback.
        __builder.AddAttribute(1187, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.HighResolutionSweep = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.HighResolutionSweep), Room.RoomGain.HighResolutionSweep));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1188, " ");
        __builder.AddContent(1189, T("roomgain_highres_toggle"));
        // Two closes end the toggle's label and row. The slow warning, if any, comes next.
        __builder.CloseElement();        __builder.CloseElement();
                // The slow-sweep warning is recomputed every render from the room and the current
                // sweep upper frequency, so it appears or disappears as either changes.
                if (RoomSetupExtensions.HighResolutionSweepIsSlow(Room, Workspace.Results.SweepFMaxHz))
                {__builder.OpenElement(1190, "p");
        // The slow-sweep warning is a warning paragraph placed under the toggle.
        __builder.AddAttribute(1191, "class", "warning");
        __builder.AddContent(1192, T("roomgain_highres_slow_warn"));
        __builder.CloseElement();
                }
            
            // The sealed-room toggle gets its own row.
            __builder.OpenElement(1193, "div");
        __builder.AddAttribute(1194, "class", "row");__builder.OpenElement(1195, "label");__builder.OpenElement(1196, "input");
        __builder.AddAttribute(1197, "type", "checkbox");
        __builder.AddAttribute(1198, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.RoomGain.RoomIsSealed));
        // RoomIsSealed is stored and then reported with the general placement callback.
        __builder.AddAttribute(1199, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.RoomGain.RoomIsSealed = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.RoomGain.RoomIsSealed), Room.RoomGain.RoomIsSealed));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1200, " ");
        __builder.AddContent(1201, T("roomgain_sealed"));
        // Two closes end the sealed label and its row. The scattering field opens after a
        // blank-line text node.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1202, "\n\n");__builder.OpenElement(1203, "div");
        __builder.AddAttribute(1204, "class", "field");__builder.OpenElement(1205, "label");
        __builder.AddContent(1206, T("advplace_scattering_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1207, "\n    ");__builder.OpenElement(1208, "select");
        // Scattering is shown by its member name, which matches the option values.
        __builder.AddAttribute(1209, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Placement.Scattering));
        // The binder parses the chosen option into SurfaceScattering and then calls the general
        // placement callback.
        __builder.AddAttribute(1210, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<SpeakerBoxDesigner.Models.SurfaceScattering>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { Room.Placement.Scattering = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: Host.OnRoomPlacementParameterChanged); }, value: Room.Placement.Scattering), Room.Placement.Scattering));
        __builder.SetUpdatesAttributeName("value");__builder.OpenElement(1211, "option");
        // Off is listed first, and the options then run from Low to High.
        __builder.AddAttribute(1212, "value", SpeakerBoxDesigner.Models.SurfaceScattering.Off);
        __builder.AddContent(1213, T("advplace_scattering_off"));
        __builder.CloseElement();__builder.AddMarkupContent(1214, "\n        ");__builder.OpenElement(1215, "option");
        __builder.AddAttribute(1216, "value", SpeakerBoxDesigner.Models.SurfaceScattering.Low);
        __builder.AddContent(1217, T("advplace_scattering_low"));
        __builder.CloseElement();__builder.AddMarkupContent(1218, "\n        ");__builder.OpenElement(1219, "option");
        __builder.AddAttribute(1220, "value", SpeakerBoxDesigner.Models.SurfaceScattering.Medium);
        __builder.AddContent(1221, T("advplace_scattering_medium"));
        __builder.CloseElement();__builder.AddMarkupContent(1222, "\n        ");__builder.OpenElement(1223, "option");
        __builder.AddAttribute(1224, "value", SpeakerBoxDesigner.Models.SurfaceScattering.High);
        __builder.AddContent(1225, T("advplace_scattering_high"));
        // Three closes end the last option, the select and the scattering field.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();
            // The coefficient summary appears only when scattering is not Off.
            if (Room.Placement.Scattering != SpeakerBoxDesigner.Models.SurfaceScattering.Off)
            {__builder.OpenElement(1226, "p");
        __builder.AddAttribute(1227, "class", "help");
        // ScatteringCoefficientSummary gives the text shown for the chosen level.
        __builder.AddContent(1228, ScatteringCoefficientSummary());
        __builder.CloseElement();
            }
        // This close ends the calculation options body.
        __builder.CloseElement();
            }
        
        // The sensitivity check is offered in every mode. It still needs valid room dimensions and
        // a calculated result before it shows any inputs.
        __builder.OpenElement(1229, "div");
        // The sensitivity header uses the room_sens key in all four places.
        __builder.AddAttribute(1230, "class", "card-header subgroup-header" + (Host.IsCollapsed("room_sens") ? "" : " subgroup-open"));
        __builder.AddAttribute(1231, "tabindex", "0");
        __builder.AddAttribute(1232, "role", "button");
        __builder.AddAttribute(1233, "aria-expanded", !Host.IsCollapsed("room_sens") ? "true" : "false");
        __builder.AddAttribute(1234, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.ToggleSection("room_sens")));__builder.OpenElement(1235, "h2");
        __builder.AddContent(1236, T("room_group_sens"));
        __builder.CloseElement();__builder.AddMarkupContent(1237, "\n    ");__builder.OpenElement(1238, "span");
        __builder.AddAttribute(1239, "class", "collapse-icon");
        __builder.AddContent(1240, Host.IsCollapsed("room_sens") ? "▸" : "▾");
        __builder.CloseElement();        __builder.CloseElement();
            // While collapsed, no sensitivity content is built.
            if (!Host.IsCollapsed("room_sens"))
            {__builder.OpenElement(1241, "div");
        // The body holds exactly one of three outcomes: the invalid-room warning, the
        // needs-calculation warning, or the variation inputs.
        __builder.AddAttribute(1242, "class", "subgroup-body");
            // The checks run in order. Invalid room dimensions win over a missing result, and the
            // variation inputs appear only when the dimensions are valid and a result exists.
            if (!Room.DimensionsValid())
            {__builder.OpenElement(1243, "div");
        // The warnings here are div blocks rather than paragraphs, with the warning class.
        __builder.AddAttribute(1244, "class", "warning");
        __builder.AddContent(1245, T("tools_roomsens_invalid_room"));
        __builder.CloseElement();
            }
            else if (Design.Result is null)
            {__builder.OpenElement(1246, "div");
        // With valid dimensions but no result, the card asks for a calculation first.
        __builder.AddAttribute(1247, "class", "warning");
        __builder.AddContent(1248, T("tools_roomsens_needs_calculation"));
        __builder.CloseElement();
            }
            else
            {__builder.OpenElement(1249, "div");
        // Each direction gets a boundary row, with an enabling checkbox in its toggle block and a
        // distance field beside it.
        __builder.AddAttribute(1250, "class", "boundary-row");__builder.OpenElement(1251, "div");
        __builder.AddAttribute(1252, "class", "boundary-row-toggle");__builder.OpenElement(1253, "label");__builder.OpenElement(1254, "input");
        __builder.AddAttribute(1255, "type", "checkbox");
        // The front direction is switched by Room.Variation.FrontEnabled.
        __builder.AddAttribute(1256, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.FrontEnabled));
        // The room variation fields bind with no host callback, so editing them triggers no
        // recalculation. They are read only when the calculate button below is pressed.
        __builder.AddAttribute(1257, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.FrontEnabled = __value, Room.Variation.FrontEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1258, " ");
        // tools_roomsens_front captions the first direction.
        __builder.AddContent(1259, T("tools_roomsens_front"));
        // Two closes end the label and the toggle block, and the distance field opens in the same
        // row.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1260, "\n        ");__builder.OpenElement(1261, "div");
        __builder.AddAttribute(1262, "class", "field");
        __builder.AddAttribute(1263, "data-unit", "cm");__builder.OpenElement(1264, "label");
        // All six directions share the tools_roomsens_distance_label caption.
        __builder.AddContent(1265, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1266, "\n            ");__builder.OpenElement(1267, "input");
        __builder.AddAttribute(1268, "type", "number");
        __builder.AddAttribute(1269, "step", "1");
        __builder.AddAttribute(1270, "min", "0");
        // Front and back distances are capped by the room length, left and right by the width, and
        // above and below by the height.
        __builder.AddAttribute(1271, "max", Room.LengthCmSafe());
        // Turning a direction off only disables its distance box. The stored distance is kept and
        // comes back when the direction is turned on again.
        __builder.AddAttribute(1272, "disabled", !Room.Variation.FrontEnabled);
        __builder.AddAttribute(1273, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.FrontDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        // The front distance is stored directly. As with the checkbox, no callback runs.
        __builder.AddAttribute(1274, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.FrontDistanceCm = __value, Room.Variation.FrontDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Three closes end the front input, its field and its row, and the back row opens next.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1275, "\n    ");__builder.OpenElement(1276, "div");
        __builder.AddAttribute(1277, "class", "boundary-row");__builder.OpenElement(1278, "div");
        __builder.AddAttribute(1279, "class", "boundary-row-toggle");__builder.OpenElement(1280, "label");__builder.OpenElement(1281, "input");
        __builder.AddAttribute(1282, "type", "checkbox");
        // The back direction is switched by BackEnabled.
        __builder.AddAttribute(1283, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.BackEnabled));
        __builder.AddAttribute(1284, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.BackEnabled = __value, Room.Variation.BackEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1285, " ");
        __builder.AddContent(1286, T("tools_roomsens_back"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1287, "\n        ");__builder.OpenElement(1288, "div");
        __builder.AddAttribute(1289, "class", "field");
        __builder.AddAttribute(1290, "data-unit", "cm");__builder.OpenElement(1291, "label");
        __builder.AddContent(1292, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1293, "\n            ");__builder.OpenElement(1294, "input");
        __builder.AddAttribute(1295, "type", "number");
        __builder.AddAttribute(1296, "step", "1");
        __builder.AddAttribute(1297, "min", "0");
        // Back distances share the room-length limit with front distances.
        __builder.AddAttribute(1298, "max", Room.LengthCmSafe());
        // The back distance box is disabled while BackEnabled is off.
        __builder.AddAttribute(1299, "disabled", !Room.Variation.BackEnabled);
        __builder.AddAttribute(1300, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.BackDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        // The back distance is stored without a callback.
        __builder.AddAttribute(1301, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.BackDistanceCm = __value, Room.Variation.BackDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1302, "\n    ");__builder.OpenElement(1303, "div");
        __builder.AddAttribute(1304, "class", "boundary-row");__builder.OpenElement(1305, "div");
        __builder.AddAttribute(1306, "class", "boundary-row-toggle");__builder.OpenElement(1307, "label");__builder.OpenElement(1308, "input");
        __builder.AddAttribute(1309, "type", "checkbox");
        // The left direction is switched by LeftEnabled.
        __builder.AddAttribute(1310, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.LeftEnabled));
        __builder.AddAttribute(1311, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.LeftEnabled = __value, Room.Variation.LeftEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1312, " ");
        __builder.AddContent(1313, T("tools_roomsens_left"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1314, "\n        ");__builder.OpenElement(1315, "div");
        __builder.AddAttribute(1316, "class", "field");
        __builder.AddAttribute(1317, "data-unit", "cm");__builder.OpenElement(1318, "label");
        __builder.AddContent(1319, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1320, "\n            ");__builder.OpenElement(1321, "input");
        __builder.AddAttribute(1322, "type", "number");
        __builder.AddAttribute(1323, "step", "1");
        __builder.AddAttribute(1324, "min", "0");
        // Left distances are capped by the room width.
        __builder.AddAttribute(1325, "max", Room.WidthCmSafe());
        __builder.AddAttribute(1326, "disabled", !Room.Variation.LeftEnabled);
        __builder.AddAttribute(1327, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.LeftDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(1328, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.LeftDistanceCm = __value, Room.Variation.LeftDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1329, "\n    ");__builder.OpenElement(1330, "div");
        __builder.AddAttribute(1331, "class", "boundary-row");__builder.OpenElement(1332, "div");
        __builder.AddAttribute(1333, "class", "boundary-row-toggle");__builder.OpenElement(1334, "label");__builder.OpenElement(1335, "input");
        __builder.AddAttribute(1336, "type", "checkbox");
        // The right direction is switched by RightEnabled.
        __builder.AddAttribute(1337, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.RightEnabled));
        __builder.AddAttribute(1338, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.RightEnabled = __value, Room.Variation.RightEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1339, " ");
        __builder.AddContent(1340, T("tools_roomsens_right"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1341, "\n        ");__builder.OpenElement(1342, "div");
        __builder.AddAttribute(1343, "class", "field");
        __builder.AddAttribute(1344, "data-unit", "cm");__builder.OpenElement(1345, "label");
        __builder.AddContent(1346, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1347, "\n            ");__builder.OpenElement(1348, "input");
        __builder.AddAttribute(1349, "type", "number");
        __builder.AddAttribute(1350, "step", "1");
        __builder.AddAttribute(1351, "min", "0");
        // Right distances, like left ones, are capped by WidthCmSafe().
        __builder.AddAttribute(1352, "max", Room.WidthCmSafe());
        __builder.AddAttribute(1353, "disabled", !Room.Variation.RightEnabled);
        __builder.AddAttribute(1354, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.RightDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(1355, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.RightDistanceCm = __value, Room.Variation.RightDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1356, "\n    ");__builder.OpenElement(1357, "div");
        __builder.AddAttribute(1358, "class", "boundary-row");__builder.OpenElement(1359, "div");
        __builder.AddAttribute(1360, "class", "boundary-row-toggle");__builder.OpenElement(1361, "label");__builder.OpenElement(1362, "input");
        __builder.AddAttribute(1363, "type", "checkbox");
        // The above direction is switched by AboveEnabled.
        __builder.AddAttribute(1364, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.AboveEnabled));
        __builder.AddAttribute(1365, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.AboveEnabled = __value, Room.Variation.AboveEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1366, " ");
        __builder.AddContent(1367, T("tools_roomsens_above"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1368, "\n        ");__builder.OpenElement(1369, "div");
        __builder.AddAttribute(1370, "class", "field");
        __builder.AddAttribute(1371, "data-unit", "cm");__builder.OpenElement(1372, "label");
        __builder.AddContent(1373, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1374, "\n            ");__builder.OpenElement(1375, "input");
        __builder.AddAttribute(1376, "type", "number");
        __builder.AddAttribute(1377, "step", "1");
        __builder.AddAttribute(1378, "min", "0");
        // Above distances are capped by the room height.
        __builder.AddAttribute(1379, "max", Room.HeightCmSafe());
        __builder.AddAttribute(1380, "disabled", !Room.Variation.AboveEnabled);
        __builder.AddAttribute(1381, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.AboveDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(1382, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.AboveDistanceCm = __value, Room.Variation.AboveDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1383, "\n    ");__builder.OpenElement(1384, "div");
        __builder.AddAttribute(1385, "class", "boundary-row");__builder.OpenElement(1386, "div");
        __builder.AddAttribute(1387, "class", "boundary-row-toggle");__builder.OpenElement(1388, "label");__builder.OpenElement(1389, "input");
        __builder.AddAttribute(1390, "type", "checkbox");
        // The below direction is switched by BelowEnabled.
        __builder.AddAttribute(1391, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.BelowEnabled));
        __builder.AddAttribute(1392, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.BelowEnabled = __value, Room.Variation.BelowEnabled));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();__builder.AddContent(1393, " ");
        __builder.AddContent(1394, T("tools_roomsens_below"));
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1395, "\n        ");__builder.OpenElement(1396, "div");
        __builder.AddAttribute(1397, "class", "field");
        __builder.AddAttribute(1398, "data-unit", "cm");__builder.OpenElement(1399, "label");
        __builder.AddContent(1400, T("tools_roomsens_distance_label"));
        __builder.CloseElement();__builder.AddMarkupContent(1401, "\n            ");__builder.OpenElement(1402, "input");
        __builder.AddAttribute(1403, "type", "number");
        __builder.AddAttribute(1404, "step", "1");
        __builder.AddAttribute(1405, "min", "0");
        // Below distances share the height limit with above.
        __builder.AddAttribute(1406, "max", Room.HeightCmSafe());
        __builder.AddAttribute(1407, "disabled", !Room.Variation.BelowEnabled);
        __builder.AddAttribute(1408, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Room.Variation.BelowDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        // The below distance is stored without a callback, like the other five.
        __builder.AddAttribute(1409, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Room.Variation.BelowDistanceCm = __value, Room.Variation.BelowDistanceCm, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        // Three closes end the below row, and the calculate button gets its own row.
        __builder.CloseElement();        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1410, "\n    ");__builder.OpenElement(1411, "div");
        __builder.AddAttribute(1412, "class", "row");__builder.OpenElement(1413, "button");
        // type button stops the click from submitting any enclosing form.
        __builder.AddAttribute(1414, "type", "button");
        // Runs the sensitivity check on demand. This button is the only place in this card that
        // acts on the variation settings.
        __builder.AddAttribute(1415, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Host.RunRoomSensitivityCalculator));
        // tools_roomsens_calculate_btn gives the button's caption.
        __builder.AddContent(1416, T("tools_roomsens_calculate_btn"));
        // Two closes end the button and its row, and the tools_roomsens_result_location_help
        // paragraph follows.
        __builder.CloseElement();        __builder.CloseElement();__builder.AddMarkupContent(1417, "\n    ");__builder.OpenElement(1418, "p");
        __builder.AddAttribute(1419, "class", "help");
        __builder.AddContent(1420, T("tools_roomsens_result_location_help"));
        __builder.CloseElement();
            }
        // This close ends the sensitivity body.
        __builder.CloseElement();
            }
    }
}
