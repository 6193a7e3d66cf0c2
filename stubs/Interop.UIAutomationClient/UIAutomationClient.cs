// A plain stand-in for Interop.UIAutomationClient, the assembly tlbimp makes from Windows'
// UIAutomationCore type library, which no package serves. It holds only the members the app calls,
// with the real names and shapes, so the same code compiles against either. Creating
// CUIAutomation8Class fails as on a Windows without UI Automation (class not registered), unless
// the environment names a stand-in field of the app in front: PWA_FIELD_FILE, a UTF-8 text file that
// holds its text, and PWA_FIELD_PID, a running process that stands for the app. Then the focused
// element is that field, an Edit of that process with a text pattern (TextPattern2) and a writable
// value, whose text is the file's at each look; stubs/win32 shows the same field as the window in
// front and types SendInput's keys into it. The two share it thus: the text is the file's, the
// selection is "start end" in the file PWA_FIELD_FILE.sel (0 0 when there is none), offsets in
// UTF-16 code units as .NET strings count them, cut to the text's length; the field's rectangle is
// the same in both files. Ranges are character offsets, and each character has a cell of a fixed
// grid from the field's top-left, a row a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Interop.UIAutomationClient
{
    public struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    public enum TextUnit
    {
        TextUnit_Character = 0,
        TextUnit_Format = 1,
        TextUnit_Word = 2,
        TextUnit_Line = 3,
        TextUnit_Paragraph = 4,
        TextUnit_Page = 5,
        TextUnit_Document = 6,
    }

    public enum TextPatternRangeEndpoint
    {
        TextPatternRangeEndpoint_Start = 0,
        TextPatternRangeEndpoint_End = 1,
    }

    public enum SupportedTextSelection
    {
        SupportedTextSelection_None = 0,
        SupportedTextSelection_Single = 1,
        SupportedTextSelection_Multiple = 2,
    }

    public abstract class UIA_PatternIds
    {
        public const int UIA_ValuePatternId = 10002;
        public const int UIA_TextPatternId = 10014;
        public const int UIA_LegacyIAccessiblePatternId = 10018;
        public const int UIA_TextPattern2Id = 10024;
        public const int UIA_TextEditPatternId = 10032;
    }

    public abstract class UIA_ControlTypeIds
    {
        public const int UIA_EditControlTypeId = 50004;
        public const int UIA_DocumentControlTypeId = 50030;
    }

    public interface IUIAutomation
    {
        IUIAutomationElement GetFocusedElement();
    }

    public interface IUIAutomation2 : IUIAutomation
    {
        uint ConnectionTimeout { get; set; }
        uint TransactionTimeout { get; set; }
    }

    public interface IUIAutomationElement
    {
        int CurrentProcessId { get; }
        int CurrentControlType { get; }
        string CurrentClassName { get; }
        string CurrentFrameworkId { get; }
        int CurrentIsPassword { get; }
        tagRECT CurrentBoundingRectangle { get; }
        int[] GetRuntimeId();
        object GetCurrentPattern(int patternId);
    }

    public interface IUIAutomationTextRange
    {
        IUIAutomationTextRange Clone();
        int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
        void ExpandToEnclosingUnit(TextUnit TextUnit);
        double[] GetBoundingRectangles();
        string GetText(int maxLength);
        int Move(TextUnit unit, int count);
        int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
        void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
        void Select();
    }

    public interface IUIAutomationTextRangeArray
    {
        int Length { get; }
        IUIAutomationTextRange GetElement(int index);
    }

    public interface IUIAutomationTextPattern
    {
        IUIAutomationTextRangeArray GetSelection();
        IUIAutomationTextRangeArray GetVisibleRanges();
        IUIAutomationTextRange DocumentRange { get; }
        SupportedTextSelection SupportedTextSelection { get; }
    }

    public interface IUIAutomationTextPattern2 : IUIAutomationTextPattern
    {
        IUIAutomationTextRange GetCaretRange(out int isActive);
    }

    public interface IUIAutomationValuePattern
    {
        void SetValue(string val);
        string CurrentValue { get; }
        int CurrentIsReadOnly { get; }
    }

    public interface IUIAutomationLegacyIAccessiblePattern
    {
        uint CurrentRole { get; }
        string CurrentValue { get; }
    }

    public class CUIAutomation8Class : IUIAutomation2
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        /// <summary>What the runtime throws when the COM class isn't registered: without a field.</summary>
        public CUIAutomation8Class()
        {
            if (Field.File is null || Field.Process is null) throw new COMException(
                "Retrieving the COM class factory for component with CLSID {E22AD333-B25F-460C-83D0-0581107395C9} failed "
                + "due to the following error: 80040154 Class not registered (Exception from HRESULT: 0x80040154 (REGDB_E_CLASSNOTREG)).",
                REGDB_E_CLASSNOTREG);
        }

        /// <summary>The field, while its file is there.</summary>
        public virtual IUIAutomationElement GetFocusedElement() => File.Exists(Field.File) ? new Field() : null;
        public virtual uint ConnectionTimeout { get; set; }
        public virtual uint TransactionTimeout { get; set; }
    }

    /// <summary>The stand-in field (see the top): the element, its text pattern and its value pattern.</summary>
    internal sealed class Field : IUIAutomationElement, IUIAutomationTextPattern2, IUIAutomationValuePattern
    {
        internal static string File => Environment.GetEnvironmentVariable("PWA_FIELD_FILE");
        internal static string Process => Environment.GetEnvironmentVariable("PWA_FIELD_PID");
        internal static readonly tagRECT Bounds = new tagRECT { left = 200, top = 200, right = 1000, bottom = 600 }; // as win32.c's field_rect
        internal const int CellWidth = 10, CellHeight = 20;
        private const int UIA_E_ELEMENTNOTAVAILABLE = unchecked((int)0x80040201);

        /// <summary>The text as it is now; a file that went away is an element that did.</summary>
        internal string Text
        {
            get
            {
                try { return Read(File); }
                catch (FileNotFoundException) { throw new COMException("The element is not available.", UIA_E_ELEMENTNOTAVAILABLE); }
            }
        }

        internal (int Start, int End) Selection
        {
            get
            {
                var length = Text.Length;
                var at = System.IO.File.Exists(File + ".sel") ? Read(File + ".sel").Split(' ') : ["0", "0"];
                return (Math.Min(int.Parse(at[0]), length), Math.Min(int.Parse(at[1]), length));
            }
            set => Write(File + ".sel", $"{value.Start} {value.End}");
        }

        private static string Read(string path)
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd();
        }

        // shared so that a look on another thread and this write don't refuse each other
        private static void Write(string path, string text)
        {
            using var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
            writer.Write(text);
        }

        public int CurrentProcessId => int.Parse(Process);
        public int CurrentControlType => UIA_ControlTypeIds.UIA_EditControlTypeId;
        public string CurrentClassName => "Edit";
        public string CurrentFrameworkId => "Win32";
        public int CurrentIsPassword => 0;
        public tagRECT CurrentBoundingRectangle => Bounds;
        public int[] GetRuntimeId() => [42, CurrentProcessId]; // Windows' ids of a window's element start so; the process stands for the window

        public object GetCurrentPattern(int patternId) => patternId is UIA_PatternIds.UIA_TextPatternId
            or UIA_PatternIds.UIA_TextPattern2Id or UIA_PatternIds.UIA_ValuePatternId ? this : null;

        public IUIAutomationTextRange DocumentRange => new Range(this, 0, Text.Length);
        public SupportedTextSelection SupportedTextSelection => SupportedTextSelection.SupportedTextSelection_Single;
        public IUIAutomationTextRangeArray GetSelection()
        {
            var (start, end) = Selection;
            return new Ranges(new Range(this, start, end));
        }
        public IUIAutomationTextRangeArray GetVisibleRanges() => new Ranges(DocumentRange); // the whole text is on screen

        /// <summary>The caret stands at the selection's end, where typing leaves it.</summary>
        public IUIAutomationTextRange GetCaretRange(out int isActive)
        {
            isActive = 1;
            var end = Selection.End;
            return new Range(this, end, end);
        }

        public string CurrentValue => Text;
        public int CurrentIsReadOnly => 0;

        public void SetValue(string val) => Write(File, val);
    }

    internal sealed class Ranges(params IUIAutomationTextRange[] ranges) : IUIAutomationTextRangeArray
    {
        public int Length => ranges.Length;
        public IUIAutomationTextRange GetElement(int index) => ranges[index];
    }

    /// <summary>A range of the field's text, [start, end) in character offsets.</summary>
    internal sealed class Range(Field field, int start, int end) : IUIAutomationTextRange
    {
        private int Endpoint(TextPatternRangeEndpoint endpoint) =>
            endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start ? start : end;

        /// <summary>Moves one endpoint; the other follows when it would be passed.</summary>
        private void SetEndpoint(TextPatternRangeEndpoint endpoint, int at)
        {
            if (endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) { start = at; end = Math.Max(end, at); }
            else { end = at; start = Math.Min(start, at); }
        }

        /// <summary>Where a unit starts inside the text: at each character, at a word after blanks, at
        /// a line after a line break; the whole text is one format, one page, one document.</summary>
        private static bool Starts(TextUnit unit, string text, int at) => unit switch
        {
            TextUnit.TextUnit_Character => true,
            TextUnit.TextUnit_Word => char.IsWhiteSpace(text[at - 1]) && !char.IsWhiteSpace(text[at]),
            TextUnit.TextUnit_Line or TextUnit.TextUnit_Paragraph => text[at - 1] == '\n',
            _ => false,
        };

        /// <summary>Moves at over count unit starts (the text's ends count as ones), and says how many it passed.</summary>
        private static int Step(TextUnit unit, string text, ref int at, int count)
        {
            at = Math.Min(at, text.Length);
            var moved = 0;
            while (moved != count && (count > 0 ? at < text.Length : at > 0))
            {
                do at += Math.Sign(count); while (at > 0 && at < text.Length && !Starts(unit, text, at));
                moved += Math.Sign(count);
            }
            return moved;
        }

        public IUIAutomationTextRange Clone() => new Range(field, start, end);

        public int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint) =>
            Endpoint(srcEndPoint) - ((Range)range).Endpoint(targetEndPoint);

        public void ExpandToEnclosingUnit(TextUnit TextUnit)
        {
            var text = field.Text;
            start = Math.Min(start, text.Length);
            if (start == text.Length && start > 0) start--; // at the end: the last unit
            while (start > 0 && !Starts(TextUnit, text, start)) start--;
            end = start;
            Step(TextUnit, text, ref end, 1);
        }

        /// <summary>A box a line, of a cell a character: the line break is the last of its line's.</summary>
        public double[] GetBoundingRectangles()
        {
            var text = field.Text;
            var (from, to) = (Math.Min(start, text.Length), Math.Min(end, text.Length));
            var (row, lineStart) = (0, 0);
            for (var i = 0; i < from; i++)
                if (text[i] == '\n') (row, lineStart) = (row + 1, i + 1);
            var boxes = new List<double>();
            for (var i = from; i < to; i++)
            {
                if (text[i] != '\n' && i + 1 < to) continue;
                boxes.AddRange([Field.Bounds.left + (from - lineStart) * Field.CellWidth, Field.Bounds.top + row * Field.CellHeight,
                    (i + 1 - from) * Field.CellWidth, Field.CellHeight]);
                (row, lineStart, from) = (row + 1, i + 1, i + 1);
            }
            return [.. boxes];
        }

        public string GetText(int maxLength)
        {
            var text = field.Text;
            var (from, to) = (Math.Min(start, text.Length), Math.Min(end, text.Length));
            return text.Substring(from, maxLength < 0 ? to - from : Math.Min(to - from, maxLength));
        }

        /// <summary>A range of no length moves as it is; a longer one moves from its unit's start, and
        /// then covers one unit.</summary>
        public int Move(TextUnit unit, int count)
        {
            var whole = start != end;
            if (whole) ExpandToEnclosingUnit(unit);
            var text = field.Text;
            var at = start;
            var moved = Step(unit, text, ref at, count);
            // the end of the text starts no unit to cover
            if (whole && at == text.Length && moved > 0) moved += Step(unit, text, ref at, -1);
            start = end = at;
            if (whole) ExpandToEnclosingUnit(unit);
            return moved;
        }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
        {
            var at = Endpoint(endpoint);
            var moved = Step(unit, field.Text, ref at, count);
            SetEndpoint(endpoint, at);
            return moved;
        }

        public void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint) =>
            SetEndpoint(srcEndPoint, ((Range)range).Endpoint(targetEndPoint));

        public void Select() => field.Selection = (start, end);
    }
}
