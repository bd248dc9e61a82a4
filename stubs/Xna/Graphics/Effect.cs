// Part of the XNA stand-in (a plain stand-in for the engine and renderer): effects are accepted and do nothing.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public class Effect
    {
        internal Effect()
        {
            Techniques = new EffectCollection<EffectTechnique>();
            Parameters = new EffectCollection<EffectParameter>();
        }

        public EffectCollection<EffectTechnique> Techniques { get; private set; }
        public EffectCollection<EffectParameter> Parameters { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }

        public void CommitChanges()
        {
        }

        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    /// <summary>
    /// Named members of an effect; a name not seen before is added on first use.
    /// </summary>
    public class EffectCollection<T> : IEnumerable<T> where T : new()
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>();

        internal EffectCollection()
        {
        }

        public T this[string name]
        {
            get
            {
                T item;
                if (!items.TryGetValue(name, out item))
                    items[name] = item = new T();
                return item;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EffectTechnique
    {
        public EffectTechnique()
        {
            Passes = new EffectCollection<EffectPass>();
        }

        public EffectCollection<EffectPass> Passes { get; private set; }
    }

    public class EffectPass
    {
        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    public class EffectParameter
    {
        public void SetValue(float value)
        {
        }

        public void SetValue(Texture2D value)
        {
        }
    }
}
