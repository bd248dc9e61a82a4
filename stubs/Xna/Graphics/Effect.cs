// Part of the XNA stand-in (a plain stand-in for the engine and renderer): effects are accepted and do nothing.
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
    /// Named members of an effect: effects keep no state here, so each name gives a new, empty member.
    /// </summary>
    public class EffectCollection<T> where T : new()
    {
        internal EffectCollection()
        {
        }

        public T this[string name]
        {
            get { return new T(); }
        }
    }

    /// <summary>
    /// Has no passes, so nothing is drawn through it.
    /// </summary>
    public class EffectTechnique
    {
        public EffectPass[] Passes
        {
            get { return new EffectPass[0]; }
        }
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
