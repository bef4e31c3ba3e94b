/*
 * Reports whether an environment's object or any of its particle system objects holds a Thunder
 * component, caching each answer per EnvSetup until ForgetAll.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    // Whether an environment's visuals carry lightning (a Thunder component),
    // cached per environment.
    public static class EnvLightning
    {
        private static readonly Dictionary<EnvSetup, bool> s_cache = new Dictionary<EnvSetup, bool>();

        public static bool HasLightning(EnvSetup env)
        {
            if (env == null)
            {
                return false;
            }
            if (s_cache.TryGetValue(env, out bool found))
            {
                return found;
            }
            // The environment object is checked first; particle systems are searched only when it
            // has none, stopping at the first hit.
            bool has = Carries(env.m_envObject);
            if (!has && env.m_psystems != null)
            {
                foreach (GameObject psystem in env.m_psystems)
                {
                    if (Carries(psystem))
                    {
                        has = true;
                        break;
                    }
                }
            }
            // Negative answers are cached too, so a repeat call for the same EnvSetup never
            // searches again until ForgetAll.
            s_cache[env] = has;
            return has;
        }

        // Inactive children count too.
        public static bool Carries(GameObject prefab)
        {
            // GetComponentInChildren also checks the object itself.
            return prefab != null && prefab.GetComponentInChildren<Thunder>(true) != null;
        }

        public static void ForgetAll()
        {
            s_cache.Clear();
        }
    }
}
