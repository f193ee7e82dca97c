// Stand-in only (the engine has its own player loop): the host's driver for UnityEngine's frame. Not the engine's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class HostLoop
    {
        // One frame: frameCount +1, time += deltaTime; then Start (once, before the first Update), Update and
        // LateUpdate on every enabled MonoBehaviour whose game object is active; per-frame key flags clear at the end.
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;

            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (Object o in Object.LiveSnapshot())
            {
                MonoBehaviour b = o as MonoBehaviour;
                if ((object)b != null) behaviours.Add(b);
            }

            foreach (MonoBehaviour b in behaviours)
            {
                if (!Runs(b)) continue;
                if (!b.m_Started)
                {
                    b.m_Started = true;
                    Messages.Send(b, "Start");
                    if (!Runs(b)) continue;
                }
                Messages.Send(b, "Update");
            }

            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b) && b.m_Started) Messages.Send(b, "LateUpdate");
            }

            Input.EndFrame();
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.m_Destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;
        }
    }
}
