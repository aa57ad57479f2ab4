// Stand-in for the Spine runtime (namespace Spine): skeleton data, skeletons, bones, slots, skins, attachments, animations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
    /// <summary>A list whose backing array is public (Items; entries past Count are unused).</summary>
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items;
        public int Count;

        public ExposedList() : this(4) { }
        public ExposedList(int capacity) { Items = new T[Math.Max(0, capacity)]; }
        public ExposedList(IEnumerable<T> items) : this(4) { foreach (var i in items) Add(i); }

        public T this[int index] { get => Items[index]; set => Items[index] = value; }

        public void Add(T item)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Math.Max(4, Items.Length * 2));
            Items[Count++] = item;
        }

        public ExposedList<T> Resize(int newSize)
        {
            if (newSize > Items.Length) Array.Resize(ref Items, newSize);
            if (newSize < Count) Array.Clear(Items, newSize, Count - newSize);
            Count = newSize;
            return this;
        }

        public void EnsureCapacity(int min) { if (Items.Length < min) Array.Resize(ref Items, min); }

        public bool Remove(T item)
        {
            int i = IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public void RemoveAt(int index)
        {
            Count--;
            if (index < Count) Array.Copy(Items, index + 1, Items, index, Count - index);
            Items[Count] = default;
        }

        public int IndexOf(T item)
        {
            for (int i = 0; i < Count; i++) if (EqualityComparer<T>.Default.Equals(Items[i], item)) return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void Clear(bool clearArray = true)
        {
            if (clearArray) Array.Clear(Items, 0, Items.Length);
            Count = 0;
        }

        public T[] ToArray()
        {
            var r = new T[Count];
            Array.Copy(Items, r, Count);
            return r;
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum MixBlend { Setup, First, Replace, Add }
    public enum MixDirection { In, Out }
    public enum BlendMode { Normal, Additive, Multiply, Screen }

    // ---------------- data ----------------

    public class BoneData
    {
        public int Index { get; }
        public string Name { get; }
        public BoneData Parent { get; }
        public float Length, X, Y, Rotation, ScaleX = 1f, ScaleY = 1f, ShearX, ShearY;
        public BoneData(int index, string name, BoneData parent) { Index = index; Name = name; Parent = parent; }
        public override string ToString() => Name;
    }

    public class SlotData
    {
        public int Index { get; }
        public string Name { get; }
        public BoneData BoneData { get; }
        public float R = 1f, G = 1f, B = 1f, A = 1f;
        public float R2, G2, B2;
        public bool HasSecondColor;
        public string AttachmentName;
        public BlendMode BlendMode;
        public SlotData(int index, string name, BoneData boneData) { Index = index; Name = name; BoneData = boneData; }
        public override string ToString() => Name;
    }

    public class EventData
    {
        public string Name { get; }
        public int Int;
        public float Float;
        public string String;
        public string AudioPath;
        public float Volume = 1f, Balance;
        public EventData(string name) { Name = name; }
        public override string ToString() => Name;
    }

    /// <summary>A keyed event fired by an animation.</summary>
    public class Event
    {
        public EventData Data { get; }
        public float Time { get; }
        public int Int;
        public float Float;
        public string String;
        public float Volume = 1f, Balance;
        public Event(float time, EventData data) { Time = time; Data = data; if (data != null) { Int = data.Int; Float = data.Float; String = data.String; } }
        public override string ToString() => Data?.Name;
    }

    /// <summary>What a skeleton file holds. With no art shipped it is blank: no bones, slots, skins or animations.</summary>
    public class SkeletonData
    {
        public string Name;
        public string Version = "4.2";
        public string Hash;
        public float X, Y, Width, Height;
        public float Fps = 30f;
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public Skin DefaultSkin;
        public ExposedList<EventData> Events { get; } = new ExposedList<EventData>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public BoneData FindBone(string boneName)
        {
            if (boneName == null) throw new ArgumentNullException(nameof(boneName));
            foreach (var b in Bones) if (b.Name == boneName) return b;
            return null;
        }

        public SlotData FindSlot(string slotName)
        {
            if (slotName == null) throw new ArgumentNullException(nameof(slotName));
            foreach (var s in Slots) if (s.Name == slotName) return s;
            return null;
        }

        public Skin FindSkin(string skinName)
        {
            if (skinName == null) throw new ArgumentNullException(nameof(skinName));
            foreach (var s in Skins) if (s.Name == skinName) return s;
            return null;
        }

        public EventData FindEvent(string eventDataName)
        {
            foreach (var e in Events) if (e.Name == eventDataName) return e;
            return null;
        }

        public Animation FindAnimation(string animationName)
        {
            if (animationName == null) throw new ArgumentNullException(nameof(animationName));
            foreach (var a in Animations) if (a.Name == animationName) return a;
            return null;
        }
    }

    // ---------------- pose ----------------

    public class Bone
    {
        public BoneData Data { get; }
        public Skeleton Skeleton { get; }
        public Bone Parent { get; }
        public ExposedList<Bone> Children { get; } = new ExposedList<Bone>();
        public float X, Y, Rotation, ScaleX = 1f, ScaleY = 1f, ShearX, ShearY;
        public float A = 1f, B, C, D = 1f, WorldX, WorldY;
        public bool Active = true;

        public Bone(BoneData data, Skeleton skeleton, Bone parent)
        {
            Data = data;
            Skeleton = skeleton;
            Parent = parent;
            SetToSetupPose();
        }

        public float WorldRotationX => (float)(Math.Atan2(C, A) * 180.0 / Math.PI);
        public float WorldRotationY => (float)(Math.Atan2(D, B) * 180.0 / Math.PI);
        public float WorldScaleX => (float)Math.Sqrt(A * A + C * C);
        public float WorldScaleY => (float)Math.Sqrt(B * B + D * D);

        public void SetToSetupPose()
        {
            if (Data == null) return;
            X = Data.X; Y = Data.Y; Rotation = Data.Rotation; ScaleX = Data.ScaleX; ScaleY = Data.ScaleY; ShearX = Data.ShearX; ShearY = Data.ShearY;
        }

        /// <summary>Computes the world transform from the local one and the parent's.</summary>
        public void UpdateWorldTransform()
        {
            // Every child always takes its parent's full transform here, whereas Spine also
            // honours each bone's inherit mode.
            double rx = (Rotation + ShearX) * Math.PI / 180.0, ry = (Rotation + 90f + ShearY) * Math.PI / 180.0;
            float la = (float)Math.Cos(rx) * ScaleX, lb = (float)Math.Cos(ry) * ScaleY;
            float lc = (float)Math.Sin(rx) * ScaleX, ld = (float)Math.Sin(ry) * ScaleY;
            if (Parent == null)
            {
                float sx = Skeleton?.ScaleX ?? 1f, sy = Skeleton?.ScaleY ?? 1f;
                A = la * sx; B = lb * sx; C = lc * sy; D = ld * sy;
                WorldX = X * sx + (Skeleton?.X ?? 0f);
                WorldY = Y * sy + (Skeleton?.Y ?? 0f);
                return;
            }
            float pa = Parent.A, pb = Parent.B, pc = Parent.C, pd = Parent.D;
            WorldX = pa * X + pb * Y + Parent.WorldX;
            WorldY = pc * X + pd * Y + Parent.WorldY;
            A = pa * la + pb * lc; B = pa * lb + pb * ld;
            C = pc * la + pd * lc; D = pc * lb + pd * ld;
        }

        public void LocalToWorld(float localX, float localY, out float worldX, out float worldY)
        {
            worldX = localX * A + localY * B + WorldX;
            worldY = localX * C + localY * D + WorldY;
        }

        public void WorldToLocal(float worldX, float worldY, out float localX, out float localY)
        {
            float det = A * D - B * C;
            float x = worldX - WorldX, y = worldY - WorldY;
            // A singular transform gives (0, 0) in this stub, whereas Spine divides by the zero
            // determinant instead.
            if (det == 0f) { localX = 0f; localY = 0f; return; }
            localX = (x * D - y * B) / det;
            localY = (y * A - x * C) / det;
        }

        public override string ToString() => Data?.Name;
    }

    public class Slot
    {
        public SlotData Data { get; }
        public Bone Bone { get; }
        public Skeleton Skeleton => Bone?.Skeleton;
        public float R = 1f, G = 1f, B = 1f, A = 1f;
        public float R2, G2, B2;
        public bool HasSecondColor => Data != null && Data.HasSecondColor;
        public Attachment Attachment { get; set; }
        public ExposedList<float> Deform { get; } = new ExposedList<float>();
        public int SequenceIndex = -1;

        public Slot(SlotData data, Bone bone)
        {
            Data = data;
            Bone = bone;
            SetToSetupPose();
        }

        public void SetToSetupPose()
        {
            if (Data == null) return;
            R = Data.R; G = Data.G; B = Data.B; A = Data.A;
            R2 = Data.R2; G2 = Data.G2; B2 = Data.B2;
            if (Data.AttachmentName == null) Attachment = null;
            else Attachment = Skeleton?.GetAttachment(Data.Index, Data.AttachmentName);
        }

        public override string ToString() => Data?.Name;
    }

    /// <summary>Named attachments per slot.</summary>
    public class Skin
    {
        public struct SkinEntry
        {
            public SkinEntry(int slotIndex, string name, Attachment attachment) { SlotIndex = slotIndex; Name = name; Attachment = attachment; }
            public int SlotIndex { get; }
            public string Name { get; }
            public Attachment Attachment { get; }
        }

        readonly Dictionary<(int, string), Attachment> attachments = new Dictionary<(int, string), Attachment>();
        public string Name { get; }
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();

        public Skin(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name), "name cannot be null.");
        }

        public ICollection<SkinEntry> Attachments
        {
            get
            {
                var r = new List<SkinEntry>();
                foreach (var kv in attachments) r.Add(new SkinEntry(kv.Key.Item1, kv.Key.Item2, kv.Value));
                return r;
            }
        }

        public void SetAttachment(int slotIndex, string name, Attachment attachment)
        {
            if (attachment == null) throw new ArgumentNullException(nameof(attachment));
            attachments[(slotIndex, name)] = attachment;
        }

        public Attachment GetAttachment(int slotIndex, string name)
            => attachments.TryGetValue((slotIndex, name), out var a) ? a : null;

        public void RemoveAttachment(int slotIndex, string name) => attachments.Remove((slotIndex, name));

        public void GetAttachments(int slotIndex, List<SkinEntry> result)
        {
            foreach (var kv in attachments) if (kv.Key.Item1 == slotIndex) result.Add(new SkinEntry(kv.Key.Item1, kv.Key.Item2, kv.Value));
        }

        /// <summary>Adds every attachment of <paramref name="skin"/> to this one.</summary>
        public void AddSkin(Skin skin)
        {
            // A null skin is silently ignored here, unlike Spine, which throws.
            if (skin == null) return;
            foreach (var b in skin.Bones) if (!Bones.Contains(b)) Bones.Add(b);
            foreach (var kv in skin.attachments) attachments[kv.Key] = kv.Value;
        }

        /// <summary>
        /// This shares the source skin's attachment objects, whereas Spine's CopySkin gives copies,
        /// with linked meshes for meshes.
        /// </summary>
        public void CopySkin(Skin skin) => AddSkin(skin);

        public void Clear() { attachments.Clear(); Bones.Clear(); }

        public override string ToString() => Name;
    }

    /// <summary>A posed skeleton: its bones, slots, draw order, skin and colour.</summary>
    public class Skeleton
    {
        public enum Physics { None, Reset, Update, Pose }

        public SkeletonData Data { get; }
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
        public ExposedList<Slot> DrawOrder { get; } = new ExposedList<Slot>();
        public Skin Skin { get; set; }
        public float R = 1f, G = 1f, B = 1f, A = 1f;
        public float X, Y;
        public float ScaleX = 1f, ScaleY = 1f;
        public float Time;

        public Skeleton(SkeletonData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data), "data cannot be null.");
            foreach (var bd in data.Bones)
            {
                Bone parent = bd.Parent == null ? null : Bones.Items[bd.Parent.Index];
                var bone = new Bone(bd, this, parent);
                parent?.Children.Add(bone);
                Bones.Add(bone);
            }
            foreach (var sd in data.Slots)
            {
                var slot = new Slot(sd, Bones.Items[sd.BoneData.Index]);
                Slots.Add(slot);
                DrawOrder.Add(slot);
            }
            if (data.DefaultSkin != null) Skin = null;
            SetSlotsToSetupPose();
            UpdateWorldTransform(Physics.None);
        }

        public Bone RootBone => Bones.Count == 0 ? null : Bones.Items[0];

        /// <summary>
        /// This is empty here. Spine rebuilds its ordered update list of bones and constraints, and
        /// this stub has no constraints.
        /// </summary>
        public void UpdateCache() { }

        /// <summary>
        /// This updates bones in list order and ignores the physics argument, whereas Spine walks
        /// its update cache, applying constraints and physics.
        /// </summary>
        public void UpdateWorldTransform(Physics physics)
        {
            foreach (var b in Bones) b.UpdateWorldTransform();
        }

        public void UpdateWorldTransform() => UpdateWorldTransform(Physics.None);

        public void Update(float delta) { Time += delta; }

        public void SetToSetupPose()
        {
            SetBonesToSetupPose();
            SetSlotsToSetupPose();
        }

        public void SetBonesToSetupPose() { foreach (var b in Bones) b.SetToSetupPose(); }

        public void SetSlotsToSetupPose()
        {
            DrawOrder.Clear();
            foreach (var s in Slots) DrawOrder.Add(s);
            foreach (var s in Slots) s.SetToSetupPose();
        }

        public Bone FindBone(string boneName)
        {
            if (boneName == null) throw new ArgumentNullException(nameof(boneName));
            foreach (var b in Bones) if (b.Data.Name == boneName) return b;
            return null;
        }

        public Slot FindSlot(string slotName)
        {
            if (slotName == null) throw new ArgumentNullException(nameof(slotName));
            foreach (var s in Slots) if (s.Data.Name == slotName) return s;
            return null;
        }

        /// <summary>Sets the skin by name; a name the data lacks throws, as in Spine.</summary>
        public void SetSkin(string skinName)
        {
            var skin = Data.FindSkin(skinName);
            if (skin == null) throw new ArgumentException("Skin not found: " + skinName, nameof(skinName));
            SetSkin(skin);
        }

        /// <summary>Sets the skin; slots showing the old skin's attachments get the new skin's ones of the same name.</summary>
        public void SetSkin(Skin newSkin)
        {
            if (newSkin == Skin) return;
            if (newSkin != null)
            {
                if (Skin != null)
                {
                    foreach (var entry in Skin.Attachments)
                    {
                        var slot = Slots.Items[entry.SlotIndex];
                        if (slot.Attachment == entry.Attachment)
                        {
                            var a = newSkin.GetAttachment(entry.SlotIndex, entry.Name);
                            if (a != null) slot.Attachment = a;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < Slots.Count; i++)
                    {
                        var slot = Slots.Items[i];
                        string name = slot.Data.AttachmentName;
                        if (name != null)
                        {
                            var a = newSkin.GetAttachment(i, name);
                            if (a != null) slot.Attachment = a;
                        }
                    }
                }
            }
            Skin = newSkin;
        }

        public Attachment GetAttachment(string slotName, string attachmentName)
        {
            var sd = Data.FindSlot(slotName);
            return sd == null ? null : GetAttachment(sd.Index, attachmentName);
        }

        /// <summary>The attachment from the current skin, else from the default skin.</summary>
        public Attachment GetAttachment(int slotIndex, string attachmentName)
        {
            if (attachmentName == null) throw new ArgumentNullException(nameof(attachmentName));
            var a = Skin?.GetAttachment(slotIndex, attachmentName);
            if (a != null) return a;
            return Data.DefaultSkin?.GetAttachment(slotIndex, attachmentName);
        }

        public void SetAttachment(string slotName, string attachmentName)
        {
            var slot = FindSlot(slotName) ?? throw new ArgumentException("Slot not found: " + slotName, nameof(slotName));
            if (attachmentName == null) { slot.Attachment = null; return; }
            var a = GetAttachment(slot.Data.Index, attachmentName)
                ?? throw new Exception("Attachment not found: " + attachmentName + ", for slot: " + slotName);
            slot.Attachment = a;
        }

        /// <summary>The axis-aligned bounds of the attachments (empty when there are none).</summary>
        public void GetBounds(out float x, out float y, out float width, out float height, ref float[] vertexBuffer)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            if (vertexBuffer == null) vertexBuffer = new float[8];
            foreach (var slot in DrawOrder)
            {
                int count = 0;
                if (slot.Attachment is RegionAttachment r) { count = 8; if (vertexBuffer.Length < 8) vertexBuffer = new float[8]; r.ComputeWorldVertices(slot, vertexBuffer, 0, 2); }
                else if (slot.Attachment is MeshAttachment m)
                {
                    count = m.WorldVerticesLength;
                    if (vertexBuffer.Length < count) vertexBuffer = new float[count];
                    m.ComputeWorldVertices(slot, 0, count, vertexBuffer, 0, 2);
                }
                for (int i = 0; i + 1 < count; i += 2)
                {
                    minX = Math.Min(minX, vertexBuffer[i]); maxX = Math.Max(maxX, vertexBuffer[i]);
                    minY = Math.Min(minY, vertexBuffer[i + 1]); maxY = Math.Max(maxY, vertexBuffer[i + 1]);
                }
            }
            // With no region or mesh attachment this stub gives zeros; Spine does not special-case
            // this.
            if (minX > maxX) { x = y = width = height = 0f; return; }
            x = minX; y = minY; width = maxX - minX; height = maxY - minY;
        }

        public override string ToString() => Data?.Name ?? base.ToString();
    }

    // ---------------- attachments ----------------

    public abstract class Attachment
    {
        public string Name { get; }
        protected Attachment(string name) { Name = name ?? throw new ArgumentNullException(nameof(name), "name cannot be null"); }
        protected Attachment(Attachment other) { Name = other.Name; }
        public abstract Attachment Copy();
        public override string ToString() => Name;
    }

    public class Sequence
    {
        public int Start, Digits, SetupIndex;
        public TextureRegion[] Regions;
        public Sequence(int count) { Regions = new TextureRegion[count]; }
    }

    public interface IHasTextureRegion
    {
        string Path { get; set; }
        TextureRegion Region { get; set; }
        float R { get; set; }
        float G { get; set; }
        float B { get; set; }
        float A { get; set; }
        void UpdateRegion();
        Sequence Sequence { get; set; }
    }

    /// <summary>A textured quad on a bone.</summary>
    public class RegionAttachment : Attachment, IHasTextureRegion
    {
        public float X, Y, Rotation, ScaleX = 1f, ScaleY = 1f, Width, Height;
        public float[] Offset { get; } = new float[8];
        public float[] UVs { get; } = new float[8];
        public string Path { get; set; }
        public TextureRegion Region { get; set; }
        public float R { get; set; } = 1f;
        public float G { get; set; } = 1f;
        public float B { get; set; } = 1f;
        public float A { get; set; } = 1f;
        public Sequence Sequence { get; set; }

        public RegionAttachment(string name) : base(name) { }
        protected RegionAttachment(RegionAttachment other) : base(other)
        {
            X = other.X; Y = other.Y; Rotation = other.Rotation; ScaleX = other.ScaleX; ScaleY = other.ScaleY; Width = other.Width; Height = other.Height;
            Array.Copy(other.Offset, Offset, 8); Array.Copy(other.UVs, UVs, 8);
            Path = other.Path; Region = other.Region; R = other.R; G = other.G; B = other.B; A = other.A; Sequence = other.Sequence;
        }

        /// <summary>Computes the quad's local corners from its size, scale and rotation.</summary>
        public void UpdateRegion()
        {
            // The region's rotation and packing offsets are ignored here, whereas Spine applies
            // them to both the corners and the UVs.
            float hw = Width / 2f * ScaleX, hh = Height / 2f * ScaleY;
            double rad = Rotation * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
            float[] xs = { -hw, -hw, hw, hw }, ys = { -hh, hh, hh, -hh };
            for (int i = 0; i < 4; i++)
            {
                Offset[i * 2] = X + xs[i] * cos - ys[i] * sin;
                Offset[i * 2 + 1] = Y + xs[i] * sin + ys[i] * cos;
            }
            if (Region != null)
            {
                UVs[0] = Region.u; UVs[1] = Region.v2; UVs[2] = Region.u; UVs[3] = Region.v;
                UVs[4] = Region.u2; UVs[5] = Region.v; UVs[6] = Region.u2; UVs[7] = Region.v2;
            }
        }

        public void ComputeWorldVertices(Slot slot, float[] worldVertices, int offset, int stride = 2)
        {
            var bone = slot.Bone;
            for (int i = 0; i < 4; i++)
            {
                float ox = Offset[i * 2], oy = Offset[i * 2 + 1];
                worldVertices[offset] = ox * bone.A + oy * bone.B + bone.WorldX;
                worldVertices[offset + 1] = ox * bone.C + oy * bone.D + bone.WorldY;
                offset += stride;
            }
        }

        public override Attachment Copy() => new RegionAttachment(this);
    }

    /// <summary>An attachment whose vertices are weighted to bones (or relative to its slot's bone).</summary>
    public abstract class VertexAttachment : Attachment
    {
        public int[] Bones;
        public float[] Vertices = new float[0];
        public int WorldVerticesLength;
        public VertexAttachment TimelineAttachment;

        protected VertexAttachment(string name) : base(name) { TimelineAttachment = this; }
        protected VertexAttachment(VertexAttachment other) : base(other)
        {
            Bones = other.Bones == null ? null : (int[])other.Bones.Clone();
            Vertices = (float[])other.Vertices.Clone();
            WorldVerticesLength = other.WorldVerticesLength;
            TimelineAttachment = other.TimelineAttachment;
        }

        public void ComputeWorldVertices(Slot slot, float[] worldVertices) => ComputeWorldVertices(slot, 0, WorldVerticesLength, worldVertices, 0, 2);

        /// <summary>World positions of <paramref name="count"/> floats of vertices from <paramref name="start"/>.</summary>
        public virtual void ComputeWorldVertices(Slot slot, int start, int count, float[] worldVertices, int offset, int stride = 2)
        {
            count = offset + (count >> 1) * stride;
            var deform = slot.Deform;
            float[] vertices = deform.Count > 0 ? deform.Items : Vertices;
            if (Bones == null)
            {
                var bone = slot.Bone;
                for (int v = start, w = offset; w < count; v += 2, w += stride)
                {
                    float vx = vertices[v], vy = vertices[v + 1];
                    worldVertices[w] = vx * bone.A + vy * bone.B + bone.WorldX;
                    worldVertices[w + 1] = vx * bone.C + vy * bone.D + bone.WorldY;
                }
                return;
            }
            var skeletonBones = slot.Skeleton.Bones.Items;
            int vIndex = 0, skip = 0;
            for (int i = 0; i < start; i += 2)
            {
                int n = Bones[vIndex];
                vIndex += n + 1;
                skip += n;
            }
            for (int w = offset, b = skip * 3; w < count; w += stride)
            {
                float wx = 0, wy = 0;
                int n = Bones[vIndex++];
                n += vIndex;
                for (; vIndex < n; vIndex++, b += 3)
                {
                    var bone = skeletonBones[Bones[vIndex]];
                    // Weighted vertices here always read Vertices and ignore the slot's deform,
                    // which Spine adds to them.
                    float vx = Vertices[b], vy = Vertices[b + 1], weight = Vertices[b + 2];
                    wx += (vx * bone.A + vy * bone.B + bone.WorldX) * weight;
                    wy += (vx * bone.C + vy * bone.D + bone.WorldY) * weight;
                }
                worldVertices[w] = wx;
                worldVertices[w + 1] = wy;
            }
        }
    }

    public class MeshAttachment : VertexAttachment, IHasTextureRegion
    {
        public float[] RegionUVs = new float[0];
        public float[] UVs = new float[0];
        public int[] Triangles = new int[0];
        public int[] Edges;
        public int HullLength;
        public float Width, Height;
        public string Path { get; set; }
        public TextureRegion Region { get; set; }
        public float R { get; set; } = 1f;
        public float G { get; set; } = 1f;
        public float B { get; set; } = 1f;
        public float A { get; set; } = 1f;
        public Sequence Sequence { get; set; }
        public MeshAttachment ParentMesh;

        public MeshAttachment(string name) : base(name) { }
        protected MeshAttachment(MeshAttachment other) : base(other)
        {
            RegionUVs = (float[])other.RegionUVs.Clone();
            UVs = (float[])other.UVs.Clone();
            Triangles = (int[])other.Triangles.Clone();
            Edges = other.Edges;
            HullLength = other.HullLength;
            Width = other.Width; Height = other.Height;
            Path = other.Path; Region = other.Region; R = other.R; G = other.G; B = other.B; A = other.A; Sequence = other.Sequence;
            ParentMesh = other.ParentMesh;
        }

        /// <summary>Maps the region UVs into the texture region's UV rectangle.</summary>
        public void UpdateRegion()
        {
            if (UVs.Length != RegionUVs.Length) UVs = new float[RegionUVs.Length];
            if (Region == null) { Array.Copy(RegionUVs, UVs, RegionUVs.Length); return; }
            // The region's degrees rotation is ignored here, whereas Spine remaps the UVs for 90,
            // 180 and 270.
            float u = Region.u, v = Region.v, w = Region.u2 - u, h = Region.v2 - v;
            for (int i = 0; i + 1 < RegionUVs.Length; i += 2)
            {
                UVs[i] = u + RegionUVs[i] * w;
                UVs[i + 1] = v + RegionUVs[i + 1] * h;
            }
        }

        public MeshAttachment NewLinkedMesh()
        {
            // The parent here is always this mesh and every array is copied, whereas Spine links
            // to this mesh's own parent when it has one and shares its vertex data.
            var copy = new MeshAttachment(this) { ParentMesh = this };
            return copy;
        }

        public override Attachment Copy() => new MeshAttachment(this);
    }

    public class BoundingBoxAttachment : VertexAttachment
    {
        public BoundingBoxAttachment(string name) : base(name) { }
        protected BoundingBoxAttachment(BoundingBoxAttachment other) : base(other) { }
        public override Attachment Copy() => new BoundingBoxAttachment(this);
    }

    public class PointAttachment : Attachment
    {
        public float X, Y, Rotation;
        public PointAttachment(string name) : base(name) { }
        public override Attachment Copy() => new PointAttachment(Name) { X = X, Y = Y, Rotation = Rotation };
    }

    public class ClippingAttachment : VertexAttachment
    {
        public SlotData EndSlot;
        public ClippingAttachment(string name) : base(name) { }
        protected ClippingAttachment(ClippingAttachment other) : base(other) { EndSlot = other.EndSlot; }
        public override Attachment Copy() => new ClippingAttachment(this);
    }

    // ---------------- atlas ----------------

    public class TextureRegion
    {
        public int width, height;
        public float u, v, u2, v2;
        public int degrees;
        public object rendererObject;
        public virtual int OriginalWidth => width;
        public virtual int OriginalHeight => height;
    }

    public class AtlasPage
    {
        public string name;
        public int width, height;
        public object rendererObject;
        public AtlasPage Clone() => (AtlasPage)MemberwiseClone();
    }

    public class AtlasRegion : TextureRegion
    {
        public AtlasPage page;
        public string name;
        public int x, y;
        public float offsetX, offsetY;
        public int originalWidth, originalHeight;
        public int packedWidth, packedHeight;
        public int index;
        public bool rotate;
        public override int OriginalWidth => originalWidth;
        public override int OriginalHeight => originalHeight;
        public AtlasRegion Clone() => (AtlasRegion)MemberwiseClone();
    }

    // ---------------- animations ----------------

    public abstract class Timeline
    {
        protected Timeline(int frameCount) { Frames = new float[frameCount]; }
        public float[] Frames;
        public virtual int FrameCount => Frames.Length;
        public virtual float Duration => Frames.Length == 0 ? 0f : Frames[Frames.Length - 1];
    }

    public interface ISlotTimeline { int SlotIndex { get; } }

    public abstract class CurveTimeline : Timeline { protected CurveTimeline(int frameCount) : base(frameCount) { } }

    public class AlphaTimeline : CurveTimeline, ISlotTimeline
    {
        public AlphaTimeline(int frameCount, int slotIndex) : base(frameCount) { SlotIndex = slotIndex; }
        public int SlotIndex { get; }
    }

    public class RGBATimeline : CurveTimeline, ISlotTimeline
    {
        public RGBATimeline(int frameCount, int slotIndex) : base(frameCount) { SlotIndex = slotIndex; }
        public int SlotIndex { get; }
    }

    public class RGBTimeline : CurveTimeline, ISlotTimeline
    {
        public RGBTimeline(int frameCount, int slotIndex) : base(frameCount) { SlotIndex = slotIndex; }
        public int SlotIndex { get; }
    }

    public class RGBA2Timeline : CurveTimeline, ISlotTimeline
    {
        public RGBA2Timeline(int frameCount, int slotIndex) : base(frameCount) { SlotIndex = slotIndex; }
        public int SlotIndex { get; }
    }

    public class AttachmentTimeline : Timeline, ISlotTimeline
    {
        public AttachmentTimeline(int frameCount, int slotIndex) : base(frameCount) { SlotIndex = slotIndex; AttachmentNames = new string[frameCount]; }
        public int SlotIndex { get; }
        public string[] AttachmentNames;
    }

    public class EventTimeline : Timeline
    {
        public EventTimeline(int frameCount) : base(frameCount) { Events = new Event[frameCount]; }
        public Event[] Events;
    }

    /// <summary>A named animation: its timelines and its length in seconds.</summary>
    public class Animation
    {
        public string Name { get; }
        public float Duration { get; set; }
        public ExposedList<Timeline> Timelines { get; }

        public Animation(string name, ExposedList<Timeline> timelines, float duration)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name), "name cannot be null.");
            Timelines = timelines ?? new ExposedList<Timeline>();
            Duration = duration;
        }

        public override string ToString() => Name;
    }
}
