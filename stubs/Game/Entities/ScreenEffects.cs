// Stand-in for 7 Days to Die's ScreenEffects (the player's screen effect manager) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

// Nothing is drawn; the effects set are recorded (name -> intensity) for what the player would see.
public partial class ScreenEffects
{
    public partial class ScreenEffect
    {
        public string Name;
        public Material Material;
        public float Intensity;
        public float FadeTime;
    }

    public List<ScreenEffect> loadedEffects = new List<ScreenEffect>();
    public Dictionary<string, float> effectIntensities = new Dictionary<string, float>();

    public void SetScreenEffect(string _name, float _intensity, float _fadeTime = 4f)
    {
        if (string.IsNullOrEmpty(_name)) return;
        ScreenEffect effect = loadedEffects.Find(e => e.Name == _name);
        if (effect == null)
        {
            effect = new ScreenEffect { Name = _name };
            loadedEffects.Add(effect);
        }
        effect.Intensity = _intensity;
        effect.FadeTime = _fadeTime;
        effectIntensities[_name] = _intensity;
    }

    public float GetScreenEffect(string _name) => effectIntensities.TryGetValue(_name, out float v) ? v : 0f;
}
