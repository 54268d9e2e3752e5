/*
 * Checks, through the shared RunningProgram fixture, that the program's first start chose the free
 * version, built the main window's menu and found NS_Library without any message about it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiteVex.Tests
{
    [Collection("Program")]
    public class ProgramStartTests
    {
        private readonly RunningProgram program;

        public ProgramStartTests(RunningProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void FirstStartChoosesFreeVersionAndShowsMainWindow()
        {
            Assert.Contains(program.Robot.Messages, m => m.StartsWith("Free version, fully functional FOREVER"));
            // Read on the window thread through Run, because the menu belongs to the program's
            // thread.
            Assert.True(program.Run(() => program.Main.MainMenuStrip != null && program.Main.MainMenuStrip.Items.Count > 0));
            // NS_Library (the link to MED-PC) is found: neither of its messages, and the link is on.
            Assert.DoesNotContain(program.Robot.Messages, m => m.Contains("NS_Library.dll"));
            Assert.True(Program.HaveDLL);
        }
    }
}
