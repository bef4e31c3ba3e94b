using UnityEngine;

namespace GraphicsOverdrive.Native
{
    internal static partial class RtScene
    {
        static void QueueSet(int i)
        {
            ref var s = ref s_slots[i];
            var v = s.variant;
            // Nothing is sent until the variant has an upload key; the upload then sends every
            // live instance itself.
            if (v == null || v.key == 0) return;

            byte flags = s.flags;
            // Flag bit 2 marks a mesh whose faces must be flipped.
            if (v.flip) flags |= 2;
            s.sentKey = v.key;
            QueueOp(i, 1, in s.sent, flags);
        }

        static unsafe void Flush(ulong frameId)
        {
            if (s_opCount > 0)
            {
                fixed (RtAbi.RtInstanceOp* ops = s_ops)
                    if (RtAbi.go_rt_submit_instances(ops, (uint)s_opCount, frameId) != (uint)s_opCount)
                        s_flushFailed = true;
                s_opCount = 0;
            }
            // Release right after the instances that stopped using the mesh, so the reclaim watermark is
            // this frame and the old mesh's device resources are not held for the whole idle period.
            foreach (ulong k in s_releases) RtAbi.go_rt_release_mesh(k, frameId);
            s_releases.Clear();
        }
    }
}
