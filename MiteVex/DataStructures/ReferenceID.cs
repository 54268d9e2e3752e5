/*
 * Lists the reference choices, six numbered cross points, animal ground and a dedicated reference
 * wire, numbered 0 through 7 by declaration order.
 */
#region Using Directives

using System.Windows.Forms;

#endregion // Using Directives

#region Namespace MiteVex

namespace MiteVex.DataStructures
{
    #region ReferenceID Code

    public enum ReferenceID
    {
        CrossPoint1,
        CrossPoint2,
        CrossPoint3,   //Crosspoint
        CrossPoint4,
        CrossPoint5,
        CrossPoint6,
        AnimalGround,  //Crossplug
        DedicatedReferenceWire,  //Dedicated
    }

    #endregion // ReferenceID Code
}

#endregion // Namespace MiteVex
