using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiteVex.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public void FirstStartChoosesFreeVersionShowsMainWindowAndExitsCleanly()
        {
            var program = new RunningProgram();
            Assert.Contains(program.Robot.Messages, m => m.StartsWith("Free version, fully functional FOREVER"));
            Assert.True(program.Run(() => program.Main.MainMenuStrip != null && program.Main.MainMenuStrip.Items.Count > 0));
            Assert.Null(program.Exit());
        }
    }
}
