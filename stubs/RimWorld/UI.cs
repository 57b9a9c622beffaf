// A stand-in of the game's drawing and input for this mod. Not the game: each control drawn is recorded
// with its place, text and colour, and the mouse position and click that a caller sets drive it.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class UIControl
    {
        public string kind;
        public Rect rect;
        public string text;
        public Color color;
        public bool greyed;

        public override string ToString() => kind + " " + rect + " \"" + text + "\"" + (greyed ? " greyed" : "");
    }

    /// <summary>The stand-in's screen: what one frame drew, and the input it was drawn with.</summary>
    public static class UIFrame
    {
        public static readonly List<UIControl> Controls = new List<UIControl>();
        public static readonly List<string> Tooltips = new List<string>();
        public static Vector2 MousePosition = new Vector2(-1f, -1f);
        public static bool Click;
        private static readonly Stack<Vector2> groups = new Stack<Vector2>();

        /// <summary>Starts a frame: the mouse is at this screen position, and clicks there if asked.</summary>
        public static void Begin(float mouseX = -1f, float mouseY = -1f, bool click = false)
        {
            Controls.Clear();
            Tooltips.Clear();
            groups.Clear();
            MousePosition = new Vector2(mouseX, mouseY);
            Click = click;
        }

        private static Vector2 Offset => groups.Count == 0 ? new Vector2(0f, 0f) : groups.Peek();

        /// <summary>The rect on the screen.</summary>
        public static Rect ToScreen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);

        public static void BeginGroup(Rect r, float scrollX = 0f, float scrollY = 0f) =>
            groups.Push(new Vector2(Offset.x + r.x - scrollX, Offset.y + r.y - scrollY));

        public static void EndGroup() => groups.Pop();

        public static UIControl Record(string kind, Rect rect, string text, bool greyed = false)
        {
            UIControl c = new UIControl { kind = kind, rect = ToScreen(rect), text = text, color = GUI.color, greyed = greyed || GUI.color != Color.white };
            Controls.Add(c);
            return c;
        }

        /// <summary>Whether the frame's click lands on this rect; a click is used up by the first control it lands on.</summary>
        public static bool Clicked(Rect rect)
        {
            if (!Click || !Mouse.IsOver(rect)) return false;
            Click = false;
            return true;
        }
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => UIFrame.ToScreen(rect).Contains(UIFrame.MousePosition);
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;

        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 30f;
        private static float CharWidth => Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f;

        /// <summary>
        /// Width is characters times a fixed width per font, for example "abc" at Small gives 21 by
        /// 22; the game measures the font's glyphs instead.
        /// </summary>
        public static Vector2 CalcSize(string text) =>
            new Vector2((text ?? "").Split('\n').Max(l => l.Length) * CharWidth, (text ?? "").Split('\n').Length * LineHeight);

        /// <summary>
        /// Lines wrap by character count here, not at word boundaries as in the game. At Small, 50
        /// characters in a width of 100 take 4 lines, so 88.
        /// </summary>
        public static float CalcHeight(string text, float width) =>
            (text ?? "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * CharWidth / width))) * LineHeight;
    }

    public struct TipSignal
    {
        public string text;
        public int uniqueId;

        public TipSignal(string text, int uniqueId) { this.text = text; this.uniqueId = uniqueId; }
    }

    public static class TooltipHandler
    {
        /// <summary>A tooltip shows when the mouse is over its region.</summary>
        public static void TipRegion(Rect rect, TipSignal tip)
        {
            if (Mouse.IsOver(rect) && !tip.text.NullOrEmpty()) UIFrame.Tooltips.Add(tip.text);
        }

        public static void TipRegion(Rect rect, string tip) => TipRegion(rect, new TipSignal(tip, 0));

        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId)
        {
            if (Mouse.IsOver(rect)) TipRegion(rect, new TipSignal(textGetter(), uniqueId));
        }
    }

    public static class ColoredText
    {
        public static readonly Color SubtleGrayColor = new Color(0.6f, 0.6f, 0.6f);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => rect.ContractedBy(margin, margin);

        public static Rect ContractedBy(this Rect rect, float marginX, float marginY) =>
            new Rect(rect.x + marginX, rect.y + marginY, rect.width - 2f * marginX, rect.height - 2f * marginY);
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => UIFrame.Record("Label", rect, label);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            UIFrame.Record("Button", rect, label, !active);
            return UIFrame.Clicked(rect) && active;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            UIFrame.Record("Checkbox", rect, label + (checkOn ? " [x]" : " [ ]"), disabled);
            if (UIFrame.Clicked(rect) && !disabled) checkOn = !checkOn;
        }

        public static void DrawHighlight(Rect rect) => UIFrame.Record("Highlight", rect, null);

        /// <summary>
        /// The view rect and the scrollbar flag are ignored: no scrollbar is drawn and nothing is
        /// clipped to the outer rect, as Unity's scroll view would do.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) =>
            UIFrame.BeginGroup(outRect, scrollPosition.x, scrollPosition.y);

        public static void EndScrollView() => UIFrame.EndGroup();
    }

    public class TabRecord
    {
        public string label;
        public Action clickedAction;
        public bool selected;

        public TabRecord(string label, Action clickedAction, bool selected)
        {
            this.label = label;
            this.clickedAction = clickedAction;
            this.selected = selected;
        }
    }

    public static class TabDrawer
    {
        public const float TabHeight = 32f;

        /// <summary>The tabs in a row above the rect; a click on one runs its action.</summary>
        public static TabRecord DrawTabs(Rect baseRect, List<TabRecord> tabs, float maxTabWidth = 200f)
        {
            float width = Math.Min(maxTabWidth, baseRect.width / tabs.Count);
            TabRecord clicked = null;
            for (int i = 0; i < tabs.Count; i++)
            {
                Rect rect = new Rect(baseRect.x + i * width, baseRect.y - TabHeight, width, TabHeight);
                UIFrame.Record(tabs[i].selected ? "TabSelected" : "Tab", rect, tabs[i].label);
                if (UIFrame.Clicked(rect)) clicked = tabs[i];
            }
            clicked?.clickedAction();
            return clicked;
        }
    }

    /// <summary>Lays controls out top-down in a column.</summary>
    public class Listing_Standard
    {
        public bool maxOneColumn;
        public float verticalSpacing = 2f;
        private Rect listingRect;
        private float curY;

        public float CurHeight => curY;
        public float ColumnWidth => listingRect.width;

        public void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
            UIFrame.BeginGroup(rect);
        }

        public void End() => UIFrame.EndGroup();

        public Rect GetRect(float height)
        {
            Rect rect = new Rect(0f, curY, ColumnWidth, height);
            curY += height;
            return rect;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        public void GapLine(float gapHeight = 12f)
        {
            UIFrame.Record("Line", new Rect(0f, curY + gapHeight / 2f, ColumnWidth, 1f), null);
            curY += gapHeight;
        }

        /// <summary>
        /// The maximum height is ignored here, so a long label always takes its full height; in
        /// RimWorld a positive maximum caps it and lets the label scroll.
        /// </summary>
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Rect rect = GetRect(Text.CalcHeight(label, ColumnWidth));
            Widgets.Label(rect, label);
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            Gap(verticalSpacing);
            return rect;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect rect = GetRect(Text.CalcHeight(label, ColumnWidth));
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
            Gap(verticalSpacing);
        }

        public bool RadioButton(string label, bool active, float tabIn = 0f, string tooltip = null, float? tooltipDelay = null, bool disabled = false)
        {
            Rect rect = GetRect(Text.CalcHeight(label, ColumnWidth - tabIn));
            rect.x += tabIn;
            rect.width -= tabIn;
            UIFrame.Record("Radio", rect, label + (active ? " (o)" : " ( )"), disabled);
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            Gap(verticalSpacing);
            return UIFrame.Clicked(rect) && !disabled;
        }

        /// <summary>A click on the slider sets the value at that point of its width.</summary>
        public float Slider(float val, float min, float max)
        {
            Rect rect = GetRect(22f);
            UIFrame.Record("Slider", rect, val.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (UIFrame.Clicked(rect)) val = min + (UIFrame.MousePosition.x - UIFrame.ToScreen(rect).x) / rect.width * (max - min);
            Gap(verticalSpacing);
            return val;
        }

        public bool ButtonText(string label)
        {
            bool clicked = Widgets.ButtonText(GetRect(30f), label);
            Gap(verticalSpacing);
            return clicked;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public abstract class ITab
    {
        protected Thing SelThing => Find.Selector.SingleSelectedThing;
        protected Pawn SelPawn => SelThing as Pawn;
    }

    public class ITab_Pawn_Visitor : ITab
    {
        /// <summary>The tab of the selected captive: his status and his price as a slave.</summary>
        public void FillTab(Rect rect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(rect);
            listing.Label(SelPawn.IsSlave ? "Slave" : SelPawn.IsPrisoner ? "Prisoner" : "Guest");
            if (SelPawn.IsSlave || SelPawn.IsPrisoner) DoSlavePriceListing(listing);
            listing.End();
        }

        private void DoSlavePriceListing(Listing_Standard listing) => listing.Label("Slave price: " + SelPawn.MarketValue.ToStringMoney());
    }

    public static class RecordsCardUtility
    {
        /// <summary>The records card: its time records in the left column.</summary>
        public static float DrawRecordsCard(Rect rect, Pawn pawn) => DrawTimeRecords(new Rect(rect.x, rect.y, rect.width / 2f, rect.height), pawn);

        private static float DrawTimeRecords(Rect leftRect, Pawn pawn)
        {
            Widgets.Label(new Rect(leftRect.x, leftRect.y, leftRect.width, Text.LineHeight), "Time");
            float curY = Text.LineHeight;
            Widgets.Label(new Rect(leftRect.x, leftRect.y + curY, leftRect.width, Text.LineHeight), "Age: " + pawn.ageTracker.AgeBiologicalYears + " years");
            return curY + Text.LineHeight;
        }
    }
}
