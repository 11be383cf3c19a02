// Stand-in for the Unity engine under Kerbal Space Program: a host program that is not rebuilt.
// It holds only the types and members that WindUnifier uses; GameHost drives them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(sqrMagnitude); }
        }

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this * (1f / length) : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180d / Math.PI);

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }
    }

    /// <summary>The game's log: one line each on standard output.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[LOG] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[WRN] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[ERR] " + message);
        }
    }

    /// <summary>A simulated clock that GameHost advances one fixed step a frame.</summary>
    public static class Time
    {
        internal static double clock;

        public static float deltaTime { get; internal set; }

        /// <summary>
        /// In Unity this is real time since startup, untouched by the game clock; here it is the
        /// simulated clock itself.
        /// </summary>
        public static float realtimeSinceStartup
        {
            get { return (float)clock; }
        }
    }

    public class Object
    {
        public string name;

        /// <summary>Nothing is destroyed on a scene change here, so every object is kept.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;
        private readonly List<KeyValuePair<IEnumerator, double>> coroutines = new List<KeyValuePair<IEnumerator, double>>();

        public GameObject gameObject { get; internal set; }

        /// <summary>Runs the routine to its first yield at once, then once a frame after Update.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Resume(routine);
        }

        internal void StepCoroutines()
        {
            List<KeyValuePair<IEnumerator, double>> due = coroutines.FindAll(c => c.Value <= Time.clock);
            coroutines.RemoveAll(c => c.Value <= Time.clock);
            foreach (KeyValuePair<IEnumerator, double> c in due)
                Resume(c.Key);
        }

        private void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext())
                return;
            // Only WaitForSeconds delays; any other yield, a nested enumerator included, just
            // resumes on the next step, whereas Unity would run a yielded enumerator as a nested
            // coroutine and wait for it.
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            coroutines.Add(new KeyValuePair<IEnumerator, double>(routine, Time.clock + (wait != null ? wait.seconds : 0f)));
        }
    }
}
