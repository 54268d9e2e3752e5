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
            Assert.True(program.Run(() => program.Main.MainMenuStrip != null && program.Main.MainMenuStrip.Items.Count > 0));
        }
    }
}
