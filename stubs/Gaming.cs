/*
 * Stand-in for the Windows Runtime namespace Windows.Gaming.Input (Windows.winmd), which this
 * machine lacks. Raw controllers are the `raw` lines of the file named by STUB_PADS (HOST.md):
 * api name buttons pressed hat lt rt. The file is read again on every call, and one object stands
 * for a controller for as long as a line with its name stays in the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows.Gaming.Input
{
    public enum GameControllerSwitchPosition
    {
        Center = 0, Up = 1, UpRight = 2, Right = 3, DownRight = 4, Down = 5, DownLeft = 6, Left = 7, UpLeft = 8
    }

    public sealed class RawGameController
    {
        private static readonly Dictionary<string, RawGameController> known = new Dictionary<string, RawGameController>();
        private readonly string name;

        private RawGameController(string name, int buttons)
        {
            this.name = name;
            ButtonCount = buttons;
        }

        public int ButtonCount { get; private set; }
        public int AxisCount { get { return 2; } }
        public int SwitchCount { get { return 1; } }

        public static IReadOnlyList<RawGameController> RawGameControllers
        {
            get
            {
                lock (known)
                {
                    var names = new List<string>();
                    foreach (string[] fields in StubFile.Lines("STUB_PADS", "raw"))
                    {
                        if (!known.ContainsKey(fields[1])) known[fields[1]] = new RawGameController(fields[1], (int)StubFile.Number(fields[2]));
                        names.Add(fields[1]);
                    }
                    foreach (string gone in known.Keys.Except(names).ToArray()) known.Remove(gone);
                    return names.Distinct().Select(n => known[n]).ToList();
                }
            }
        }

        /// <summary>
        /// Button i is bit i of the pressed column, the one switch is the hat column and the two
        /// axes are the triggers scaled to 0-1. A controller whose line is gone reads as idle.
        /// </summary>
        public ulong GetCurrentReading(bool[] buttonArray, GameControllerSwitchPosition[] switchArray, double[] axisArray)
        {
            string[] line = StubFile.Lines("STUB_PADS", "raw").FirstOrDefault(fields => fields[1] == name)
                ?? new[] { "raw", name, "0", "0", "0", "0", "0" };
            long pressed = StubFile.Number(line[3]);
            for (int i = 0; i < buttonArray.Length; i++) buttonArray[i] = i < 64 && (pressed >> i & 1) != 0;
            if (switchArray.Length > 0) switchArray[0] = (GameControllerSwitchPosition)StubFile.Number(line[4]);
            for (int i = 0; i < axisArray.Length && i < 2; i++) axisArray[i] = StubFile.Number(line[5 + i]) / 255.0;
            return (ulong)DateTime.UtcNow.Ticks / 10;
        }
    }
}
