/*
 * An empty class with only a parameterless constructor and no state.
 */
using System.Windows.Forms;
namespace MiteVex
{
    class ReadIsochronous
    {
        public ReadIsochronous()
        {
        }
    }
}
