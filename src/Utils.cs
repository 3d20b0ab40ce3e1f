/*
 * Picks a request client type id: one value on macOS, another elsewhere.
 */
using System;

namespace Peltebex.ProofMate;

public static class Utils
{
    public static int GetRequestClientTypeId()
    {
        if (OperatingSystem.IsMacOS())
        {
            return 3;
        }

        return 2;
    }
}
