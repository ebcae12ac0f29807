/*
 * Builds the whole page by hand. A root container holds an optional menu backdrop, the top bar,
 * the context strip, an optional session notice and the two-column sidebar layout. BuildRenderTree
 * draws each part through nested local functions that share the one builder, so the order of calls
 * is the order of elements on the page. Section content comes from child cards that get this
 * component as their host, plus the current project, room and language. What appears depends on
 * ActiveSection, the three menu flags, SimplifiedMode, the enclosure type and MiniStatsVisible,
 * which event handlers change before the next render.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

/// <summary>
/// Single-page application shell for the box designer (sidebar layout).
/// Section-specific markup and handlers live in child components under
/// Shared/ (DriverCard, EnclosureCard, ...).
/// </summary>
public partial class Index : ComponentBase, IDriverCardHost,
    ICardHost,
    IEnclosureCardHost,
    ICrossoverCardHost,
    IRoomCardHost,
    IResultsCardHost,
    IDisposable
{
    /// <summary>
    /// Sequence numbers are literal constants grouped by region: 0–16 for the root, 100s for the
    /// top bar, 300s for the context strip, 500s to 700s for the mini stats, 800s for the layout
    /// and 900s for the nav items. Local functions called several times (MiniStat, MiniStatCheck,
    /// GraphOption, NavItem, OpenSectionCard) reuse the same numbers on every call. The diff then
    /// matches repeated siblings by position. Changing a number to one already used elsewhere in
    /// the same parent can make the renderer pair the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root container; it is closed only after Layout() returns, so every other block is nested
        // inside it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page sidebar-page");
        // The backdrop is rendered only while at least one of the sidebar, design or room menus is
        // open. A click on it runs CloseAllMenus, and the next render then drops the backdrop
        // itself.
        if (ShowSidebarMenu || ShowDesignMenu || ShowRoomMenu)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "menu-backdrop");
            // EventCallback.Factory.Create with this as receiver makes the component re-render
            // after the handler, so the menu flags it resets take effect without an explicit
            // StateHasChanged.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAllMenus));
            builder.CloseElement();
        }

        // Order matters here: the top bar comes before the context strip, then the optional
        // notice, then the layout. The whitespace markup between them only keeps text nodes in the
        // page similar to ordinary Razor output.
        TopBar();
        builder.AddMarkupContent(5, "\n");
        ContextStrip();

        // An empty or null SessionNotice hides the whole notice block. Setting it to "" in the
        // dismiss handler is therefore enough to remove it on the next render.
        if (!string.IsNullOrEmpty(SessionNotice))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "session-notice");
            // role="status" lets assistive technology announce the notice text when it appears.
            builder.AddAttribute(8, "role", "status");
            builder.OpenElement(9, "span");
            builder.AddContent(10, SessionNotice);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "secondary");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SessionNotice = ""; }));
            builder.AddContent(16, T("session_notice_dismiss"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Layout renders the nav column, the section cards and the results dock, all inside the
        // root div closed on the next line.
        Layout();
        builder.CloseElement();

        // Top bar: a title with logo, then a row of icon buttons for undo, redo, manual and the
        // hamburger menu. The hamburger panel is rendered only when ShowSidebarMenu is true.
        // Elements opened here are closed by the four CloseElement calls at the end, in reverse
        // order: menu wrap, icon row, controls and bar.
        void TopBar()
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "top-bar app-top-bar");
            builder.OpenElement(102, "div");
            builder.OpenElement(103, "h1");
            // The empty alt marks the logo as decorative, so screen readers read only the
            // translated title that follows.
            builder.AddMarkupContent(104, "<img class=\"app-logo\" src=\"logo.svg\" alt>");
            builder.AddContent(105, T("app_title"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "top-bar-controls");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "top-bar-icon-row");

            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "hamburger-btn");
            builder.AddAttribute(113, "type", "button");
            // AddAttribute with only a name adds a boolean true attribute, so the button carries a
            // bare data-undo marker with no value.
            builder.AddAttribute(114, "data-undo");
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
            // The button is disabled whenever CanUndo is false; the same rule with CanRedo applies
            // to the redo button below.
            builder.AddAttribute(116, "disabled", !CanUndo);
            builder.AddAttribute(117, "title", T("undo_btn"));
            builder.AddAttribute(118, "aria-label", T("undo_btn"));
            builder.AddMarkupContent(119, "<i class=\"ti ti-arrow-back-up\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n");

            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "class", "hamburger-btn");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "data-redo");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Redo));
            builder.AddAttribute(126, "disabled", !CanRedo);
            builder.AddAttribute(127, "title", T("redo_btn"));
            builder.AddAttribute(128, "aria-label", T("redo_btn"));
            builder.AddMarkupContent(129, "<i class=\"ti ti-arrow-forward-up\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n");

            builder.OpenElement(131, "a");
            builder.AddAttribute(132, "class", "hamburger-btn manual-btn");
            // Relative link that passes the current language as a query value. For example, Lang
            // "sv" gives "manual?lang=sv". rel="noopener" keeps the new tab from getting a
            // reference back to this window.
            builder.AddAttribute(133, "href", "manual?lang=" + Lang);
            builder.AddAttribute(134, "target", "_blank");
            builder.AddAttribute(135, "rel", "noopener");
            builder.AddAttribute(136, "title", T("manual_btn"));
            builder.AddAttribute(137, "aria-label", T("manual_btn"));
            builder.AddMarkupContent(138, "<i class=\"ti ti-book\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(139, "\n");

            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "hamburger-menu-wrap");
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "class", "hamburger-btn");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebarMenu));
            builder.AddAttribute(146, "aria-haspopup", "true");
            // aria-expanded mirrors ShowSidebarMenu as the strings "true"/"false", matching
            // whether the panel below is in the tree.
            builder.AddAttribute(147, "aria-expanded", ShowSidebarMenu ? "true" : "false");
            builder.AddAttribute(148, "aria-label", "Menu");
            builder.AddMarkupContent(149, "<i class=\"ti ti-menu-2\"></i>");
            builder.CloseElement();

            if (ShowSidebarMenu)
            {
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "hamburger-menu-panel");
                // Stops click events inside the panel from bubbling to ancestor elements' onclick
                // handlers.
                builder.AddEventStopPropagationAttribute(152, "onclick", true);

                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "lang-switch");
                builder.OpenElement(155, "button");
                // Only "en" and "sv" are offered; the button whose code equals Lang gets the extra
                // "active" class, and any other Lang value leaves both plain.
                builder.AddAttribute(156, "class", Lang == "en" ? "lang-btn active" : "lang-btn");
                builder.AddAttribute(157, "type", "button");
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage("en")));
                builder.AddContent(159, "EN");
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n");
                builder.OpenElement(161, "button");
                builder.AddAttribute(162, "class", Lang == "sv" ? "lang-btn active" : "lang-btn");
                builder.AddAttribute(163, "type", "button");
                builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage("sv")));
                builder.AddContent(165, "SV");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(166, "\n");

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "theme-switch");
                builder.OpenElement(169, "button");
                // Same pattern as the language switch: the active class follows Theme, and each
                // button passes its fixed value to SetTheme.
                builder.AddAttribute(170, "class", Theme == "dark" ? "theme-btn active" : "theme-btn");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme("dark")));
                builder.AddContent(173, T("theme_dark"));
                builder.CloseElement();
                builder.AddMarkupContent(174, "\n");
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "class", Theme == "light" ? "theme-btn active" : "theme-btn");
                builder.AddAttribute(177, "type", "button");
                builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme("light")));
                builder.AddContent(179, T("theme_light"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(180, "\n");

                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "share-switch");
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "class", "secondary");
                builder.AddAttribute(185, "type", "button");
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSessionToFile));
                builder.AddAttribute(187, "title", T("session_save_title"));
                builder.AddMarkupContent(188, "<i class=\"ti ti-device-floppy\"></i> ");
                builder.AddContent(189, T("session_save_btn"));
                builder.CloseElement();
                builder.AddMarkupContent(190, "\n");
                // This load button has no click handler of its own. Its confirm, invalid, too-big
                // and failed texts are placed in data- attributes, translated through T, so they
                // follow the current language on every render.
                builder.OpenElement(191, "button");
                builder.AddAttribute(192, "class", "secondary");
                builder.AddAttribute(193, "type", "button");
                builder.AddAttribute(194, "title", T("session_load_title"));
                builder.AddAttribute(195, "data-load-session");
                builder.AddAttribute(196, "data-confirm", T("session_file_replace_confirm"));
                builder.AddAttribute(197, "data-invalid", T("session_file_invalid_status"));
                builder.AddAttribute(198, "data-too-big", T("session_file_too_big_status"));
                builder.AddAttribute(199, "data-failed", T("session_file_failed_status"));
                builder.AddMarkupContent(200, "<i class=\"ti ti-folder-open\"></i> ");
                builder.AddContent(201, T("session_load_btn"));
                builder.CloseElement();
                // The share-link button is rendered only when Desktop.Enabled is false; save and
                // load are offered either way.
                if (!Desktop.Enabled)
                {
                    builder.OpenElement(202, "button");
                    builder.AddAttribute(203, "class", "secondary");
                    builder.AddAttribute(204, "type", "button");
                    builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyShareLink));
                    builder.AddMarkupContent(206, "<i class=\"ti ti-share\"></i> ");
                    builder.AddContent(207, T("share_link_btn"));
                    builder.CloseElement();
                }
                // ShareStatus is shown as plain text next to the buttons only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(ShareStatus))
                {
                    builder.OpenElement(208, "span");
                    builder.AddAttribute(209, "class", "share-status");
                    builder.AddContent(210, ShareStatus);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(211, "\n");

                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "support-switch");
                builder.OpenElement(214, "a");
                builder.AddAttribute(215, "class", "link-btn");
                // External link opened in a new tab with rel="noopener", like the manual link.
                builder.AddAttribute(216, "href", "https://donate.example/designer");
                builder.AddAttribute(217, "target", "_blank");
                builder.AddAttribute(218, "rel", "noopener");
                builder.AddMarkupContent(219, "<i class=\"ti ti-beer\"></i> ");
                builder.AddContent(220, T("support_link_btn"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Closes, in order, the hamburger-menu-wrap, the top-bar-icon-row, the
            // top-bar-controls and the top-bar root. The title wrapper was already closed right
            // after the heading.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Context strip: a design selector with its manage menu, a room selector with its manage
        // menu, then the mini stats bar with its settings and the calculation progress bar. The
        // strip root gets "menu-open" while either context menu is open. The design and room
        // blocks share one context-bar div, closed before the mini stats start.
        void ContextStrip()
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "context-strip" + (ShowDesignMenu || ShowRoomMenu ? " menu-open" : ""));
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "context-bar");

            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "context-item");
            builder.OpenElement(306, "label");
            builder.AddAttribute(307, "for", "design-select");
            builder.AddContent(308, T("design_label"));
            builder.CloseElement();
            builder.AddMarkupContent(309, "\n");
            builder.OpenElement(310, "select");
            builder.AddAttribute(311, "id", "design-select");
            // The select's value is the index of the current project. Each option's value is its
            // own index, so OnProjectSelected receives the chosen index in ChangeEventArgs.Value.
            builder.AddAttribute(312, "value", CurrentProjectIndex);
            builder.AddAttribute(313, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProjectSelected));
            // One option per project in list order. All options share sequence numbers 314–316,
            // which the diff handles as repeated siblings.
            for (var i = 0; i < Projects.Count; i++)
            {
                // ProjectDisplayName gets both the project and its position, so the display text
                // can depend on the index as well as the project.
                var projectIndex = i;
                builder.OpenElement(314, "option");
                builder.AddAttribute(315, "value", projectIndex);
                builder.AddContent(316, ProjectDisplayName(Projects[projectIndex], projectIndex));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(317, "\n");
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "context-menu-wrap");
            builder.OpenElement(320, "button");
            builder.AddAttribute(321, "class", "context-menu-btn");
            builder.AddAttribute(322, "type", "button");
            builder.AddAttribute(323, "title", T("design_manage"));
            builder.AddAttribute(324, "aria-label", T("design_manage"));
            builder.AddAttribute(325, "aria-haspopup", "true");
            builder.AddAttribute(326, "aria-expanded", ShowDesignMenu ? "true" : "false");
            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDesignMenu));
            builder.AddMarkupContent(328, "<i class=\"ti ti-dots\"></i>");
            builder.CloseElement();
            if (ShowDesignMenu)
            {
                builder.OpenElement(329, "div");
                builder.AddAttribute(330, "class", "context-menu-panel");
                builder.AddEventStopPropagationAttribute(331, "onclick", true);
                builder.OpenElement(332, "input");
                builder.AddAttribute(333, "type", "text");
                builder.AddAttribute(334, "class", "design-name-input");
                builder.AddAttribute(335, "placeholder", T("design_name_placeholder"));
                // The name box shows CurrentProject.Name and reports edits through onchange, which
                // fires when the field is committed, not on every keystroke.
                builder.AddAttribute(336, "value", CurrentProject.Name);
                builder.AddAttribute(337, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCurrentProjectNameChanged));
                // Keying the input by the project object makes the renderer build a new input when
                // the current project changes. Without it, the old element could be reused and
                // keep text typed for the previous design.
                builder.SetKey(CurrentProject);
                builder.CloseElement();
                builder.AddMarkupContent(338, "\n");
                builder.OpenElement(339, "button");
                builder.AddAttribute(340, "type", "button");
                builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddProjectFromMenu));
                // Add and Duplicate are disabled once there are 8 or more projects. With 7
                // projects both are enabled, and after one more is added both turn off.
                builder.AddAttribute(342, "disabled", Projects.Count >= 8);
                builder.AddContent(343, T("design_add"));
                builder.CloseElement();
                builder.AddMarkupContent(344, "\n");
                builder.OpenElement(345, "button");
                builder.AddAttribute(346, "type", "button");
                builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DuplicateProjectFromMenu));
                builder.AddAttribute(348, "disabled", Projects.Count >= 8);
                builder.AddContent(349, T("design_duplicate"));
                builder.CloseElement();
                builder.AddMarkupContent(350, "\n");
                builder.OpenElement(351, "button");
                builder.AddAttribute(352, "type", "button");
                builder.AddAttribute(353, "class", "context-menu-danger");
                // Unlike the room menu below, this remove button has no disabled rule in this
                // markup.
                builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveProjectFromMenu));
                builder.AddContent(355, T("design_remove"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the context-menu-wrap, then the design context-item.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(356, "\n");

            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "context-item");
            builder.OpenElement(359, "label");
            builder.AddAttribute(360, "for", "room-select");
            builder.AddContent(361, T("room_label"));
            builder.CloseElement();
            builder.AddMarkupContent(362, "\n");
            builder.OpenElement(363, "select");
            builder.AddAttribute(364, "id", "room-select");
            // Mirrors the design selector: value is CurrentRoomIndex and each option's value is
            // its index in Rooms.
            builder.AddAttribute(365, "value", CurrentRoomIndex);
            builder.AddAttribute(366, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRoomSelected));
            for (var i = 0; i < Rooms.Count; i++)
            {
                var roomIndex = i;
                builder.OpenElement(367, "option");
                builder.AddAttribute(368, "value", roomIndex);
                builder.AddContent(369, RoomDisplayName(Rooms[roomIndex], roomIndex));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(370, "\n");
            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "context-menu-wrap");
            builder.OpenElement(373, "button");
            builder.AddAttribute(374, "class", "context-menu-btn");
            builder.AddAttribute(375, "type", "button");
            builder.AddAttribute(376, "title", T("room_manage"));
            builder.AddAttribute(377, "aria-label", T("room_manage"));
            builder.AddAttribute(378, "aria-haspopup", "true");
            builder.AddAttribute(379, "aria-expanded", ShowRoomMenu ? "true" : "false");
            builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRoomMenu));
            builder.AddMarkupContent(381, "<i class=\"ti ti-dots\"></i>");
            builder.CloseElement();
            if (ShowRoomMenu)
            {
                builder.OpenElement(382, "div");
                builder.AddAttribute(383, "class", "context-menu-panel");
                builder.AddEventStopPropagationAttribute(384, "onclick", true);
                builder.OpenElement(385, "input");
                builder.AddAttribute(386, "type", "text");
                builder.AddAttribute(387, "class", "design-name-input");
                builder.AddAttribute(388, "placeholder", T("room_name_placeholder"));
                builder.AddAttribute(389, "value", CurrentRoom.Name);
                builder.AddAttribute(390, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCurrentRoomNameChanged));
                // Keyed by the room object for the same reason as the design name box: switching
                // rooms creates a fresh input showing the new room's name.
                builder.SetKey(CurrentRoom);
                builder.CloseElement();
                builder.AddMarkupContent(391, "\n");
                builder.OpenElement(392, "button");
                builder.AddAttribute(393, "type", "button");
                builder.AddAttribute(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRoomFromMenu));
                // Rooms follow the same cap of 8 as projects for add and duplicate.
                builder.AddAttribute(395, "disabled", Rooms.Count >= 8);
                builder.AddContent(396, T("design_add"));
                builder.CloseElement();
                builder.AddMarkupContent(397, "\n");
                builder.OpenElement(398, "button");
                builder.AddAttribute(399, "type", "button");
                builder.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DuplicateRoomFromMenu));
                builder.AddAttribute(401, "disabled", Rooms.Count >= 8);
                builder.AddContent(402, T("design_duplicate"));
                builder.CloseElement();
                builder.AddMarkupContent(403, "\n");
                builder.OpenElement(404, "button");
                builder.AddAttribute(405, "type", "button");
                builder.AddAttribute(406, "class", "context-menu-danger");
                builder.AddAttribute(407, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveRoomFromMenu));
                // Remove is disabled while there is one room or none left. For example, with 2
                // rooms it is enabled, and after a removal it turns off.
                builder.AddAttribute(408, "disabled", Rooms.Count <= 1);
                builder.AddContent(409, T("design_remove"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Closes the shared context-bar that holds both the design and the room blocks.
            builder.CloseElement();
            builder.AddMarkupContent(410, "\n");

            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "mini-stats-bar");
            builder.OpenElement(413, "div");
            builder.AddAttribute(414, "class", "mini-stats-items");
            // Individual stats are shown only once a Result exists; before that a single
            // translated empty message fills the row.
            if (Result != null)
            {
                MiniStatItems();
            }
            else
            {
                builder.OpenElement(415, "span");
                builder.AddAttribute(416, "class", "mini-stats-empty");
                builder.AddContent(417, T("miniresults_empty"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(418, "\n");

            builder.OpenElement(419, "div");
            builder.AddAttribute(420, "class", "mini-stats-settings-wrap");
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "class", "mini-stats-settings-btn");
            builder.AddAttribute(423, "type", "button");
            // The settings button just flips ShowMiniStatsSettings; the panel is rendered directly
            // after it only while the flag is true.
            builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowMiniStatsSettings = !ShowMiniStatsSettings; }));
            builder.AddAttribute(425, "title", T("ministats_settings_btn"));
            builder.AddAttribute(426, "aria-label", T("ministats_settings_btn"));
            builder.AddMarkupContent(427, "<i class=\"ti ti-adjustments-horizontal\"></i>");
            builder.CloseElement();
            if (ShowMiniStatsSettings)
            {
                MiniStatsSettingsPanel();
            }
            builder.CloseElement();
            builder.AddMarkupContent(428, "\n");

            // The progress bar is a child component inside the mini stats bar, fed the current
            // _progress value and Lang on every render.
            builder.OpenComponent<CalculationProgressBar>(429);
            builder.AddComponentParameter(430, "Progress", _progress);
            builder.AddComponentParameter(431, "Lang", Lang);
            builder.CloseComponent();
            // Closes the mini-stats-bar; the next CloseElement ends the context-strip root.
            builder.CloseElement();

            builder.CloseElement();
        }

        // Emits one entry per stat whose key is in MiniStatsVisible, in a fixed order independent
        // of the order of keys in that set. It runs only when Result is non-null. Several stats
        // are also gated by SimplifiedMode, the enclosure type, passive-radiator use, HasPort or
        // Crossover.Enabled. MiniStatsSettingsPanel applies the same gates, so the checkboxes
        // offer only stats that can appear. The graph canvas is always appended last.
        void MiniStatItems()
        {
            if (MiniStatsVisible.Contains("f3"))
            {
                // The label switches to the room variant when RoomGain is enabled, while the value
                // is always Result.F3. The "0.#" format keeps at most one decimal and drops a
                // trailing zero: 41.26 gives "41.3 Hz", 40.0 gives "40 Hz". The format uses the
                // current culture's decimal separator.
                MiniStat(T(RoomGain.Enabled ? "miniresults_f3_room" : "miniresults_f3"), Result.F3.ToString("0.#") + " Hz");
            }
            if (MiniStatsVisible.Contains("f3_freefield"))
            {
                MiniStat(T("miniresults_f3_freefield"), Result.F3FreeField.ToString("0.#") + " Hz");
            }
            if (MiniStatsVisible.Contains("maxout"))
            {
                // If maximum output cannot be derived for the driver, a dash is shown. The reason
                // goes both into the tooltip and into visually hidden text so screen readers read
                // it too.
                if (!DriverDataGaps.MaxOutputKnown(CurrentProject.Driver))
                {
                    builder.OpenElement(500, "div");
                    builder.AddAttribute(501, "class", "mini-stat");
                    builder.AddAttribute(502, "title", T("maxout_no_pe"));
                    builder.OpenElement(503, "span");
                    builder.AddAttribute(504, "class", "mini-stat-label");
                    builder.AddContent(505, T("miniresults_maxout"));
                    builder.CloseElement();
                    builder.AddMarkupContent(506, "\n");
                    builder.OpenElement(507, "span");
                    builder.AddAttribute(508, "class", "mini-stat-value mini-stat-caveat");
                    builder.AddMarkupContent(509, "— ");
                    builder.OpenElement(510, "span");
                    builder.AddAttribute(511, "class", "visually-hidden");
                    builder.AddContent(512, T("maxout_no_pe"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // When the value rests on an assumed Xmax, the same translated note, with Xmax
                    // formatted "0.##", feeds the tooltip and the hidden text. Otherwise
                    // assumedText is null and the title attribute is left out.
                    var xmaxAssumed = DriverDataGaps.MaxOutputAssumed(CurrentProject.Driver);
                    var assumedText = xmaxAssumed ? T("maxout_xmax_assumed", CurrentProject.Driver.Xmax.ToString("0.##")) : null;
                    builder.OpenElement(520, "div");
                    builder.AddAttribute(521, "class", "mini-stat");
                    builder.AddAttribute(522, "title", assumedText);
                    builder.OpenElement(523, "span");
                    builder.AddAttribute(524, "class", "mini-stat-label");
                    builder.AddContent(525, T("miniresults_maxout"));
                    builder.CloseElement();
                    builder.AddMarkupContent(526, "\n");
                    builder.OpenElement(527, "span");
                    builder.AddAttribute(528, "class", "mini-stat-value");
                    // Peak of the MOL curve, or "-" when the list is empty. For example, [98.24,
                    // 101.46] shows "101.5 dB".
                    builder.AddContent(529, Result.MolMaxSplDb.Count > 0 ? Result.MolMaxSplDb.Max().ToString("0.#") : "-");
                    builder.AddMarkupContent(530, " dB");
                    if (xmaxAssumed)
                    {
                        // The warning glyph is hidden from assistive technology; the visually
                        // hidden span after it carries the same meaning as text.
                        builder.AddMarkupContent(531, "<span class=\"mini-stat-caveat\" aria-hidden=\"true\"> ⚠</span>");
                        builder.OpenElement(532, "span");
                        builder.AddAttribute(533, "class", "visually-hidden");
                        builder.AddContent(534, assumedText);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            if (!SimplifiedMode && MiniStatsVisible.Contains("mol_transition"))
            {
                // The transition frequency is only meaningful when maximum output is known;
                // otherwise a dash replaces the number.
                MiniStat(T("miniresults_mol_transition"), DriverDataGaps.MaxOutputKnown(CurrentProject.Driver) ? Result.MolTransitionHz.ToString("0.#") + " Hz" : "—");
            }
            if (MiniStatsVisible.Contains("imp"))
            {
                // Minimum and maximum of the impedance curve, each falling back to "-" when the
                // curve is empty. For example, [6.1, 5.38, 31.9] gives "5.4 Ω" here and "31.9 Ω"
                // below.
                MiniStat(T("miniresults_imp"), (Result.ImpedanceOhms.Count > 0 ? Result.ImpedanceOhms.Min().ToString("0.#") : "-") + " Ω");
            }
            if (MiniStatsVisible.Contains("imp_max"))
            {
                MiniStat(T("miniresults_imp_max"), (Result.ImpedanceOhms.Count > 0 ? Result.ImpedanceOhms.Max().ToString("0.#") : "-") + " Ω");
            }
            if (!SimplifiedMode && MiniStatsVisible.Contains("spl"))
            {
                // Peak free-field SPL comes from DesignFreeFieldSplForChartDb, the same helper
                // that supplies chart data, not from a Result field directly.
                MiniStat(T("miniresults_spl"), DesignFreeFieldSplForChartDb(CurrentProject, Result, true).Max().ToString("0.#") + " dB");
            }
            if (MiniStatsVisible.Contains("gd_peak"))
            {
                MiniStat(T("miniresults_gd_peak"), (Result.GroupDelayMs.Count > 0 ? Result.GroupDelayMs.Max().ToString("0.#") : "-") + " ms");
            }
            if (!SimplifiedMode && MiniStatsVisible.Contains("excursion"))
            {
                // Peak cone excursion at rated power, hidden in simplified mode like port velocity
                // and MOL transition.
                MiniStat(T("miniresults_excursion"), (Result.ConeExcursionMmAtRatedPower.Count > 0 ? Result.ConeExcursionMmAtRatedPower.Max().ToString("0.#") : "-") + " mm");
            }
            // Box-style enclosures show Fc, Qtc and port figures. Transmission lines take the else
            // branch, which reuses the "port_velocity" and "port_length" keys with line labels, so
            // one visibility choice carries over when the enclosure type changes.
            if (Enclosure.Type != EnclosureType.TransmissionLine)
            {
                if (MiniStatsVisible.Contains("fc"))
                {
                    MiniStat(T("miniresults_fc"), Result.Fc.ToString("0.#") + " Hz");
                }
                if (MiniStatsVisible.Contains("qtc"))
                {
                    MiniStat(T("miniresults_qtc"), Result.Qtc.ToString("0.00"));
                }
                // Port velocity and length apply only to vented boxes without a passive radiator;
                // sealed boxes and passive radiators have no port figures here.
                if (!SimplifiedMode && Enclosure.Type != EnclosureType.Sealed && !Enclosure.IsPassiveRadiator && MiniStatsVisible.Contains("port_velocity"))
                {
                    MiniStat(T("miniresults_port_velocity"), (Result.PortVelocityMsAtRatedPower.Count > 0 ? Result.PortVelocityMsAtRatedPower.Max().ToString("0.#") : "-") + " m/s");
                }
                if (Enclosure.Type != EnclosureType.Sealed && !Enclosure.IsPassiveRadiator && MiniStatsVisible.Contains("port_length"))
                {
                    MiniStat(T("miniresults_port_length"), Result.PortLengthCm.ToString("0.#") + " cm");
                }
            }
            else
            {
                if (!SimplifiedMode && MiniStatsVisible.Contains("port_velocity"))
                {
                    MiniStat(T("miniresults_line_velocity"), (Result.PortVelocityMsAtRatedPower.Count > 0 ? Result.PortVelocityMsAtRatedPower.Max().ToString("0.#") : "-") + " m/s");
                }
                if (MiniStatsVisible.Contains("port_length"))
                {
                    MiniStat(T("miniresults_line_length"), Result.PortLengthCm.ToString("0.#") + " cm");
                }
                if (MiniStatsVisible.Contains("tl_volume"))
                {
                    // Net line volume uses "0.0", so one decimal is always shown: 12 gives "12.0
                    // L".
                    MiniStat(T("miniresults_tl_volume"), Result.TlNetVolumeLiters.ToString("0.0") + " L");
                }
            }
            if (Enclosure.Type != EnclosureType.TransmissionLine && MiniStatsVisible.Contains("box_volume"))
            {
                MiniStat(T("miniresults_box_volume"), Enclosure.BoxVolumeLiters.ToString("0.#") + " L");
            }
            // Tuning is shown for every non-sealed type. With a passive radiator it is computed by
            // AcousticsEngine from the enclosure; otherwise the stored TuningFrequencyHz is used.
            if (Enclosure.Type != EnclosureType.Sealed && MiniStatsVisible.Contains("tuning_freq"))
            {
                var tuningHz = Enclosure.IsPassiveRadiator ? AcousticsEngine.PassiveRadiatorTuningHz(Enclosure) : Enclosure.TuningFrequencyHz;
                MiniStat(T("miniresults_tuning_freq"), tuningHz.ToString("0.#") + " Hz");
            }
            if (Enclosure.HasPort && MiniStatsVisible.Contains("port_diameter"))
            {
                MiniStat(T("miniresults_port_diameter"), Enclosure.PortDiameterCm.ToString("0.#") + " cm");
            }
            // Crossover stats appear only while the crossover is enabled, even if their keys
            // remain in MiniStatsVisible.
            if (Crossover.Enabled)
            {
                if (MiniStatsVisible.Contains("xo_freq"))
                {
                    MiniStat(T("miniresults_xo_freq"), Crossover.FrequencyHz.ToString("0.#") + " Hz");
                }
                if (MiniStatsVisible.Contains("xo_order"))
                {
                    MiniStat(T("miniresults_xo_order"), Crossover.Order.ToString());
                }
            }
            builder.OpenElement(540, "div");
            builder.AddAttribute(541, "class", "mini-stat mini-stat-graph");
            // The canvas stays in the tree even when the graph selection is "none" and is only
            // hidden. A null style value leaves the attribute out entirely, so the element with id
            // miniChart exists whenever stats are rendered.
            builder.AddAttribute(542, "style", MiniGraphSelection == "none" ? "display:none" : null);
            builder.AddMarkupContent(543, "<canvas id=\"miniChart\"></canvas>");
            builder.CloseElement();
        }

        // Shared shape for every plain stat: a label span and a value span inside a mini-stat div.
        // The two special maximum-output layouts above repeat this shape with extra caveat markup.
        void MiniStat(string label, string value)
        {
            builder.OpenElement(600, "div");
            builder.AddAttribute(601, "class", "mini-stat");
            builder.OpenElement(602, "span");
            builder.AddAttribute(603, "class", "mini-stat-label");
            builder.AddContent(604, label);
            builder.CloseElement();
            builder.AddMarkupContent(605, "\n");
            builder.OpenElement(606, "span");
            builder.AddAttribute(607, "class", "mini-stat-value");
            builder.AddContent(608, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Builds the settings popover: a heading, one checkbox per stat the current design can
        // show, then a select for the mini graph. Clicks inside do not bubble to ancestor
        // elements' handlers. The checkbox conditions match those in MiniStatItems, so a stat can
        // only be toggled where it would render.
        void MiniStatsSettingsPanel()
        {
            builder.OpenElement(700, "div");
            builder.AddAttribute(701, "class", "mini-stats-settings-panel");
            builder.AddEventStopPropagationAttribute(702, "onclick", true);
            builder.OpenElement(703, "p");
            builder.AddAttribute(704, "class", "mini-stats-settings-heading");
            builder.AddContent(705, T("ministats_settings_heading"));
            builder.CloseElement();
            builder.AddMarkupContent(706, "\n");

            MiniStatCheck("f3", T("miniresults_f3"));
            MiniStatCheck("f3_freefield", T("miniresults_f3_freefield"));
            MiniStatCheck("maxout", T("miniresults_maxout"));
            if (!SimplifiedMode)
            {
                MiniStatCheck("mol_transition", T("miniresults_mol_transition"));
            }
            MiniStatCheck("imp", T("miniresults_imp"));
            MiniStatCheck("imp_max", T("miniresults_imp_max"));
            if (!SimplifiedMode)
            {
                MiniStatCheck("spl", T("miniresults_spl"));
            }
            MiniStatCheck("gd_peak", T("miniresults_gd_peak"));
            if (!SimplifiedMode)
            {
                MiniStatCheck("excursion", T("miniresults_excursion"));
            }
            if (Enclosure.Type != EnclosureType.TransmissionLine)
            {
                MiniStatCheck("fc", T("miniresults_fc"));
                MiniStatCheck("qtc", T("miniresults_qtc"));
                if (!SimplifiedMode && Enclosure.Type != EnclosureType.Sealed && !Enclosure.IsPassiveRadiator)
                {
                    MiniStatCheck("port_velocity", T("miniresults_port_velocity"));
                }
                if (Enclosure.Type != EnclosureType.Sealed && !Enclosure.IsPassiveRadiator)
                {
                    MiniStatCheck("port_length", T("miniresults_port_length"));
                }
            }
            else
            {
                // For transmission lines, the port keys get the line labels, matching the else
                // branch in MiniStatItems.
                if (!SimplifiedMode)
                {
                    MiniStatCheck("port_velocity", T("miniresults_line_velocity"));
                }
                MiniStatCheck("port_length", T("miniresults_line_length"));
                MiniStatCheck("tl_volume", T("miniresults_tl_volume"));
            }
            if (Enclosure.Type != EnclosureType.TransmissionLine)
            {
                MiniStatCheck("box_volume", T("miniresults_box_volume"));
            }
            if (Enclosure.Type != EnclosureType.Sealed)
            {
                MiniStatCheck("tuning_freq", T("miniresults_tuning_freq"));
            }
            if (Enclosure.HasPort)
            {
                MiniStatCheck("port_diameter", T("miniresults_port_diameter"));
            }
            if (Crossover.Enabled)
            {
                MiniStatCheck("xo_freq", T("miniresults_xo_freq"));
                MiniStatCheck("xo_order", T("miniresults_xo_order"));
            }

            builder.OpenElement(707, "div");
            builder.AddAttribute(708, "class", "field");
            builder.OpenElement(709, "label");
            builder.AddContent(710, T("ministats_graph_label"));
            builder.CloseElement();
            builder.AddMarkupContent(711, "\n");
            builder.OpenElement(712, "select");
            // BindConverter.FormatValue and CreateBinder give the usual two-way binding on the
            // select: the value shown comes from MiniGraphSelection, and a change writes the new
            // string back.
            builder.AddAttribute(713, "value", BindConverter.FormatValue(MiniGraphSelection));
            builder.AddAttribute(714, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                // The selection is stored before OnMiniGraphChanged is awaited, so that handler
                // already sees the new value.
                MiniGraphSelection = value!;
                await OnMiniGraphChanged();
            }, MiniGraphSelection));
            // Tells the renderer that this binder updates the "value" attribute. The value set in
            // the browser is then treated as current, and is not overwritten with the old one
            // before the re-render.
            builder.SetUpdatesAttributeName("value");
            GraphOption("none", T("ministats_graph_none"));
            GraphOption("spl", T("chart_spl_title"));
            GraphOption("gd", T("chart_gd_title"));
            // Only "none", "spl" and "gd" are offered in simplified mode. The rest also depend on
            // the enclosure: "port" is hidden for sealed boxes, and the driver-plus-port curves
            // need a vented box, a transmission line or a passive radiator.
            if (!SimplifiedMode)
            {
                GraphOption("imp", T("chart_imp_title"));
                GraphOption("ex", T("chart_ex_title"));
                if (Enclosure.Type != EnclosureType.Sealed)
                {
                    // The label for "port" is chosen by type: transmission line first, then
                    // passive radiator, else port. A passive-radiator design that is not a
                    // transmission line therefore gets the radiator title.
                    GraphOption("port", T(Enclosure.Type == EnclosureType.TransmissionLine ? "chart_line_title" : Enclosure.IsPassiveRadiator ? "chart_pr_title" : "chart_port_title"));
                }
                if (Enclosure.Type == EnclosureType.Vented || Enclosure.Type == EnclosureType.TransmissionLine || Enclosure.IsPassiveRadiator)
                {
                    GraphOption("driverportspl", T(Enclosure.IsPassiveRadiator ? "chart_driverpr_spl_title" : "chart_driverport_spl_title"));
                    GraphOption("driverportphase", T(Enclosure.IsPassiveRadiator ? "chart_driverpr_phase_title" : "chart_driverport_phase_title"));
                }
                GraphOption("mol", T("chart_mol_title"));
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The checkbox state is read from MiniStatsVisible on each render. A change calls
        // ToggleMiniStat with the captured key and does not use the event's checked value.
        void MiniStatCheck(string key, string label)
        {
            builder.OpenElement(720, "label");
            builder.AddAttribute(721, "class", "mini-stats-settings-check");
            builder.OpenElement(722, "input");
            builder.AddAttribute(723, "type", "checkbox");
            builder.AddAttribute(724, "checked", MiniStatsVisible.Contains(key));
            builder.AddAttribute(725, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleMiniStat(key)));
            builder.CloseElement();
            builder.AddContent(726, " ");
            builder.AddContent(727, label);
            builder.CloseElement();
        }

        void GraphOption(string value, string label)
        {
            builder.OpenElement(730, "option");
            builder.AddAttribute(731, "value", value);
            builder.AddContent(732, label);
            builder.CloseElement();
        }

        // Two-column layout: a sidebar nav, a left column with every section card, a resizer
        // element, and a right dock holding the results card. All section cards are always in the
        // tree and only hidden with display:none, so switching sections does not tear down their
        // child components.
        void Layout()
        {
            builder.OpenElement(800, "div");
            builder.AddAttribute(801, "class", "layout sidebar-layout");

            builder.OpenElement(802, "div");
            builder.AddAttribute(803, "class", "sidebar-nav");
            // Only driver, enclosure and crossover are numbered steps. Room and tools show an icon
            // and label without a step badge.
            NavItem("driver", "<i class=\"ti ti-volume-2\"></i>", "nav_driver", true);
            NavItem("enclosure", "<i class=\"ti ti-box\"></i>", "nav_enclosure", true);
            NavItem("crossover", "<i style=\"display:inline-flex;align-items:center\" aria-hidden=\"true\"><svg width=\"1em\" height=\"1em\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"2,17 7,17 17,7 22,7\"></polyline><polyline points=\"18,3 22,7 18,11\"></polyline><polyline points=\"22,17 17,17 7,7 2,7\"></polyline><polyline points=\"6,3 2,7 6,11\"></polyline></svg></i>", "nav_crossover", true);
            NavItem("room", "<i class=\"ti ti-home\"></i>", "nav_room", false);
            NavItem("tools", "<i class=\"ti ti-tools\"></i>", "nav_tools", false);
            builder.OpenElement(804, "div");
            // The results entry is marked active exactly when ResultsExpandedOnMobile is true, and
            // clicking it runs ShowResults.
            builder.AddAttribute(805, "class", "sidebar-nav-item sidebar-nav-item-results " + (ResultsExpandedOnMobile ? "active" : ""));
            builder.AddAttribute(806, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowResults));
            builder.AddMarkupContent(807, "<i class=\"ti ti-stack-2\"></i>");
            builder.OpenElement(808, "span");
            builder.AddContent(809, T("nav_results"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(810, "\n");

            builder.OpenElement(811, "div");
            builder.AddAttribute(812, "class", "left-col sidebar-mode");

            // OpenSectionCard opens a card div and leaves it open; the CloseElement after each
            // CloseComponent ends it. Dropping that close would nest every following card inside
            // this one.
            OpenSectionCard("driver");
            builder.OpenComponent<DriverCard>(820);
            builder.AddComponentParameter(821, "Host", (IDriverCardHost)this);
            builder.AddComponentParameter(822, "Design", CurrentProject);
            builder.AddComponentParameter(823, "Lang", Lang);
            builder.AddComponentParameter(824, "Visible", ActiveSection == "driver");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(825, "\n");

            OpenSectionCard("enclosure");
            builder.OpenComponent<EnclosureCard>(830);
            builder.AddComponentParameter(831, "Host", (IEnclosureCardHost)this);
            builder.AddComponentParameter(832, "Design", CurrentProject);
            builder.AddComponentParameter(833, "Lang", Lang);
            builder.AddComponentParameter(834, "Visible", ActiveSection == "enclosure");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(835, "\n");

            // Cards appear in the order driver, enclosure, room, crossover, tools, which differs
            // from the nav order. Only one card is visible at a time, so the difference does not
            // show on screen.
            OpenSectionCard("room");
            builder.OpenComponent<RoomCard>(840);
            builder.AddComponentParameter(841, "Host", (IRoomCardHost)this);
            builder.AddComponentParameter(842, "Design", CurrentProject);
            builder.AddComponentParameter(843, "Room", CurrentRoom);
            // The room card is the only section card that also receives CurrentRoom besides the
            // design.
            builder.AddComponentParameter(844, "Lang", Lang);
            builder.AddComponentParameter(845, "Visible", ActiveSection == "room");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(846, "\n");

            OpenSectionCard("crossover");
            builder.OpenComponent<CrossoverCard>(850);
            builder.AddComponentParameter(851, "Host", (ICrossoverCardHost)this);
            builder.AddComponentParameter(852, "Design", CurrentProject);
            builder.AddComponentParameter(853, "Lang", Lang);
            builder.AddComponentParameter(854, "Visible", ActiveSection == "crossover");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(855, "\n");

            OpenSectionCard("tools");
            // The tools card gets no host. It asks collapse state through the IsCollapsed delegate
            // and reports toggles through an EventCallback that runs ToggleSection on this
            // component.
            builder.OpenComponent<ToolsCard>(860);
            builder.AddComponentParameter(861, "Design", CurrentProject);
            builder.AddComponentParameter(862, "DesignName", ProjectDisplayName(CurrentProject, CurrentProjectIndex));
            builder.AddComponentParameter(863, "Lang", Lang);
            builder.AddComponentParameter(864, "IsSectionCollapsed", new Func<string, bool>(IsCollapsed));
            builder.AddComponentParameter(865, "OnToggleSection", EventCallback.Factory.Create<string>(this, ToggleSection));
            builder.AddComponentParameter(866, "Visible", ActiveSection == "tools");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            // The resizer is raw markup with a fixed id, placed between the two columns.
            builder.AddMarkupContent(867, "\n<div class=\"col-resizer\" id=\"sbd-col-resizer\"></div>\n");

            builder.OpenElement(868, "div");
            builder.AddAttribute(869, "class", "right-col sidebar-mode");
            builder.AddAttribute(870, "id", "sbd-dock");
            builder.OpenElement(871, "div");
            builder.AddAttribute(872, "class", "card" + (ResultsCleanView ? " results-clean" : ""));
            builder.AddAttribute(873, "id", "section-results");
            // The results card is hidden unless ResultsExpandedOnMobile is true, the opposite of
            // the section cards, which OpenSectionCard hides whenever that flag is set.
            builder.AddAttribute(874, "style", !ResultsExpandedOnMobile ? "display:none" : "");
            builder.OpenComponent<ResultsCard>(875);
            builder.AddComponentParameter(876, "Host", (IResultsCardHost)this);
            builder.AddComponentParameter(877, "Design", CurrentProject);
            builder.AddComponentParameter(878, "Room", CurrentRoom);
            builder.AddComponentParameter(879, "Lang", Lang);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // A nav entry is active only when it matches ActiveSection and the results view is not
        // expanded. Clicking calls GoToSection with the captured section name. iconMarkup is
        // inserted as raw markup, so it must be well-formed HTML.
        void NavItem(string section, string iconMarkup, string labelKey, bool numbered)
        {
            builder.OpenElement(900, "div");
            builder.AddAttribute(901, "class", "sidebar-nav-item " + (ActiveSection == section && !ResultsExpandedOnMobile ? "active" : ""));
            builder.AddAttribute(902, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToSection(section)));
            if (numbered)
            {
                builder.OpenElement(903, "span");
                builder.AddAttribute(904, "class", "sidebar-nav-step");
                builder.AddAttribute(905, "aria-hidden", "true");
                // The step number text comes from DesignStepNumber for the given section.
                builder.AddContent(906, DesignStepNumber(section));
                builder.CloseElement();
            }
            builder.AddMarkupContent(907, iconMarkup);
            builder.OpenElement(908, "span");
            builder.AddContent(909, T(labelKey));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(910, "\n");
        }

        // Opens a card with id "section-" plus the section name and hides it unless the section is
        // active and results are not expanded. For example, with ActiveSection "room" and results
        // collapsed, only section-room is displayed. The caller must close the element.
        void OpenSectionCard(string section)
        {
            builder.OpenElement(920, "div");
            builder.AddAttribute(921, "class", "card");
            builder.AddAttribute(922, "id", "section-" + section);
            builder.AddAttribute(923, "style", ActiveSection != section || ResultsExpandedOnMobile ? "display:none" : "");
        }
    }
}
