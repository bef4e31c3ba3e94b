using System;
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

        // Appends one instance operation for the next Flush: set places the slot's mesh (the key
        // it was last sent with) at the matrix, with its mask, category and material set; remove
        // takes it away.
        static unsafe void QueueOp(int slot, byte op, in Matrix4x4 m, byte flags)
        {
            if (s_opCount == s_ops.Length) Array.Resize(ref s_ops, s_ops.Length * 2);
            ref var s = ref s_slots[slot];
            ref var o = ref s_ops[s_opCount++];
            o = default;
            o.slot = (uint)slot;
            o.op = op;
            o.meshKey = s.sentKey;
            o.flags = flags;
            if (op != RtAbi.OpSet) return;
            o.mask = s.mask;
            o.category = s.category;
            o.materialSet = s.matSet;
            // The top three rows of the matrix; the bottom row is always 0 0 0 1.
            o.rows[0] = m.m00; o.rows[1] = m.m01; o.rows[2] = m.m02; o.rows[3] = m.m03;
            o.rows[4] = m.m10; o.rows[5] = m.m11; o.rows[6] = m.m12; o.rows[7] = m.m13;
            o.rows[8] = m.m20; o.rows[9] = m.m21; o.rows[10] = m.m22; o.rows[11] = m.m23;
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
