// Stand-in for FAR (Ferram Aerospace Research), outside code that can't be had here. Its
// aerodynamics are not rebuilt: only the wind slot that FAR asks for the wind on a part.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FerramAerospaceResearch
{
    /// <summary>FAR's dispatch object for the installed wind function.</summary>
    public class WindDispatch
    {
        public WindDispatch(Func<CelestialBody, Part, Vector3, Vector3> function)
        {
            Function = function;
        }

        public Func<CelestialBody, Part, Vector3, Vector3> Function { get; private set; }
    }

    public static class FARAtmosphere
    {
        public static WindDispatch windFunction = new WindDispatch(Calm);

        /// <summary>Installs the function, or FAR's own calm default when given null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetWindFunction(Func<CelestialBody, Part, Vector3, Vector3> function)
        {
            windFunction = new WindDispatch(function ?? Calm);
        }

        private static Vector3 Calm(CelestialBody body, Part part, Vector3 position)
        {
            return Vector3.zero;
        }
    }
}
