/*
 * Void delegate type that passes a single Exception to its handler.
 */
using System;

namespace SoftActivate.Licensing
{
    internal delegate void LicensingExceptionEventHandler(Exception ex);
}
