#region Using Directives


#endregion // Using Directives

#region Namespace Multimedia

namespace Multimedia
{
    #region TimerCaps

    /// <summary>
    /// Specifies the timer capabilities.
    /// </summary>
	public struct TimerCaps
	{
        #region Public Instance Fields

        /// <summary>
        /// A C# struct has sequential layout by default, so reordering these fields changes the
        /// memory layout that any interop caller sees.
        /// </summary>
        public int		PeriodMin;
		public int		PeriodMax;

        #endregion // Public Instance Fields
    }

    #endregion // TimerCaps

    #region TimerMode

    /// <summary>
    /// Multimedia timer modes.
    /// </summary>
    public enum TimerMode
    {
        /// <summary>One shot timer.</summary>
		OneShot = 0,

        /// <summary>Periodic timer.</summary>
		Periodic = 1
    }

    #endregion // TimerMode
}

#endregion // Namespace Multimedia
