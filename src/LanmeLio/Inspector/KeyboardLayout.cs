using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// A US laptop keyboard on a grid 15 key units wide and six rows high: the function row,
    /// the number row, the three letter rows and the bottom row with the arrows. Keys are
    /// identified by their set-1 scan code and the extended flag, as the keyboard hook reports
    /// them. The main keys are required; F-keys and navigation keys are optional because many
    /// laptops put them behind Fn.
    /// </summary>
    internal static class KeyboardLayout
    {
        const int Opt = 1, Ext = 2, Hidden = 4;

        // Names of the punctuation keys; letters and digits are named by their label.
        static readonly Dictionary<char, string> Punct = new Dictionary<char, string>
        {
            { '`', "Backquote" }, { '-', "Minus" }, { '=', "Equals" }, { '[', "Left Bracket" },
            { ']', "Right Bracket" }, { '\\', "Backslash" }, { ';', "Semicolon" }, { '\'', "Quote" },
            { ',', "Comma" }, { '.', "Period" }, { '/', "Slash" },
        };

        static double x, y;

        public static List<KeyDef> Keys { get; private set; }
        public static int RequiredCount { get; private set; }
        public static double Height { get { return 6; } }

        static KeyboardLayout()
        {
            Keys = new List<KeyDef>();

            Key("Esc", "Esc", 0x01, 1);
            for (int i = 1; i <= 12; i++)
                Key("F" + i, "F" + i, i <= 10 ? 0x3A + i : 0x4C + i, 1, Opt);
            // Print Screen is matched by its virtual key; its scan code is here for completeness.
            Key("PrtSc", "Print Screen", 0x37, 1, Opt | Ext);
            Key("Del", "Delete", 0x53, 1, Opt | Ext);

            NextRow();
            Key("`", "Backquote", 0x29, 1);
            Run("1234567890-=", 0x02);
            Key("Backspace", "Backspace", 0x0E, 2);

            NextRow();
            Key("Tab", "Tab", 0x0F, 1.5);
            Run("QWERTYUIOP[]", 0x10);
            Key("\\", "Backslash", 0x2B, 1.5);

            NextRow();
            Key("Caps", "Caps Lock", 0x3A, 1.75);
            Run("ASDFGHJKL;'", 0x1E);
            Key("Enter", "Enter", 0x1C, 2.25);

            NextRow();
            Key("Shift", "Left Shift", 0x2A, 2.25);
            Run("ZXCVBNM,./", 0x2C);
            Key("Shift", "Right Shift", 0x36, 2.75);

            NextRow();
            Key("Ctrl", "Left Ctrl", 0x1D, 1.25);
            // Fn is handled inside the keyboard and never reaches Windows.
            Key("Fn", "Fn", 0, 1, Opt | Hidden);
            Key("Win", "Windows", 0x5B, 1, Ext);
            Key("Alt", "Left Alt", 0x38, 1.25);
            Key("", "Space", 0x39, 5);
            Key("Alt", "Right Alt", 0x38, 1.25, Ext);
            Key("Ctrl", "Right Ctrl", 0x1D, 1.25, Ext);
            Key("←", "Left Arrow", 0x4B, 1, Ext);
            // Up and Down share one column as half-height keys.
            Keys.Add(new KeyDef("↑", "Up Arrow", 0x48, true, x, y, 1, 0.5, true));
            Keys.Add(new KeyDef("↓", "Down Arrow", 0x50, true, x, y + 0.5, 1, 0.5, true));
            x += 1;
            Key("→", "Right Arrow", 0x4D, 1, Ext);

            RequiredCount = Keys.Count(k => k.Required);
        }

        static void NextRow()
        {
            x = 0;
            y += 1;
        }

        static void Key(string label, string name, int scan, double w, int flags = 0)
        {
            var k = new KeyDef(label, name, scan, (flags & Ext) != 0, x, y, w, 1, (flags & Opt) == 0);
            k.Undetectable = (flags & Hidden) != 0;
            Keys.Add(k);
            x += w;
        }

        // A run of one-unit keys whose scan codes follow each other, as they do along each row.
        static void Run(string labels, int firstScan)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i].ToString();
                string name;
                if (!Punct.TryGetValue(labels[i], out name)) name = label;
                Key(label, name, firstScan + i, 1);
            }
        }

        /// <summary>The index of the key with this name, or -1.</summary>
        public static int IndexOf(string name)
        {
            return Keys.FindIndex(k => k.Name == name);
        }

        /// <summary>The index of the detectable key with this scan code and extended flag, or -1.</summary>
        public static int Find(int scan, bool ext)
        {
            if (scan == 0) return -1;
            return Keys.FindIndex(k => k.Scan == scan && k.Ext == ext && !k.Undetectable);
        }
    }
}
