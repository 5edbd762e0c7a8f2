/*
 * Scales audio buffers in place so their peak nears a target, carrying gain between calls and
 * clamping samples to [-1, 1].
 */
namespace WelroRex.Core.Asr;

public sealed class Agc(double target = 0.45, double maxGain = 60, double gate = 0.0003, double smooth = 0.85)
{
    private readonly double _target = target, _maxGain = maxGain, _gate = gate, _smooth = smooth;
    private double _gain = 1;

    public void Process(Span<float> x)
    {
        if (x.Length == 0) return;
        float peak = 0;
        foreach (var s in x) { var a = MathF.Abs(s); if (a > peak) peak = a; }
        if (peak > _gate)
        {
            var desired = Math.Min(_maxGain, _target / peak);
            // Gain drops at once when too high but rises smoothly, e.g. from 1 toward 2 it becomes
            // 1.15.
            _gain = desired < _gain ? desired : _smooth * _gain + (1 - _smooth) * desired;
        }
        for (int i = 0; i < x.Length; i++) x[i] = Math.Clamp(x[i] * (float)_gain, -1, 1);
    }
}
