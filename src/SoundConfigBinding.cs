/*
 * Binds the six entries of the HitSound config section, with defaults taken from a
 * SoundConfigPlan, and turns their values into SoundSettings. Current reads each entry's value on
 * every call rather than caching them.
 */
using BepInEx.Configuration;

namespace SelroTra.GTFOKillFeed
{
    internal sealed class SoundConfigBinding
    {
        internal ConfigEntry<bool> Master;
        internal ConfigEntry<float> LegacyVolume;
        internal ConfigEntry<bool> HitEnabled;
        internal ConfigEntry<bool> KillEnabled;
        internal ConfigEntry<float> HitVolume;
        internal ConfigEntry<float> KillVolume;
        internal SoundConfigPlan Plan;

        /// <summary>
        /// Bind defaults apply only when a key is missing from the file, and the plan supplies each
        /// one; existing values stay as they are.
        /// </summary>
        internal static SoundConfigBinding Bind(ConfigFile config, SoundConfigPlan plan)
        {
            return new SoundConfigBinding
            {
                Plan = plan,
                Master = config.Bind<bool>("HitSound", "Enabled", plan.BindMasterEnabled, "命中/击杀音效的总开关（父开关），默认 true：默认值只在该键缺失时生效。1.2.16 的旧值原样保留并继续生效——关闭即两路都不出声，改回 true 两路立即恢复（对应通道被单独关闭时除外）。与 MuteVanillaIndicator 互不联动。保存即热重载。"),
                LegacyVolume = config.Bind<float>("HitSound", "Volume", plan.BindLegacyVolume, "音效主音量（1.2.16 旧键，默认 0.8 = 100%）。本版起它是命中/击杀两路的公用主音量：通道实际输出 = 通道音量 × 本值 ÷ 0.8，再夹取 0–1。旧配置升级后本键继续有效，热改它两路一起变；0 等于静音但不改变开关状态；NaN/Infinity 回落 0.8。原值不会被改写或删除。保存即热重载。"),
                HitEnabled = config.Bind<bool>("HitSound", "HitEnabled", plan.BindHitEnabled, "命中音（普通/弱点/护甲命中）独立开关。新安装默认 false；已有 1.2.16 旧键时默认 true 并跟随父开关 Enabled，因此旧用户把旧总开关改回 true 就能恢复声音。父开关关闭时本项无效。保存即热重载。"),
                KillEnabled = config.Bind<bool>("HitSound", "KillEnabled", plan.BindKillEnabled, "击杀音（按 MINOR/ELITE/BOSS 档位与飞行/装甲飞行）独立开关。新安装默认 false；已有 1.2.16 旧键时默认 true 并跟随父开关 Enabled，因此旧用户升级后声音与音量保持不变。父开关关闭时本项无效。保存即热重载。"),
                HitVolume = config.Bind<float>("HitSound", "HitVolume", plan.BindHitVolume, "命中音通道音量，范围 0–1。实际输出 = 本值 × 主音量（HitSound/Volume）÷ 0.8。新安装默认 0.4（主音量 0.8 时实际就是 0.4）；旧配置升级时默认 0.8，因此升级前后实际音量逐值相同。越界夹取，NaN/Infinity 回落该默认值；0 等于不播放，但不改变开关状态。保存即热重载。"),
                KillVolume = config.Bind<float>("HitSound", "KillVolume", plan.BindKillVolume, "击杀音通道音量，范围 0–1。实际输出 = 本值 × 主音量（HitSound/Volume）÷ 0.8。新安装默认 0.4（主音量 0.8 时实际就是 0.4）；旧配置升级时默认 0.8，因此升级前后实际音量逐值相同。越界夹取，NaN/Infinity 回落该默认值；0 等于不播放，但不改变开关状态。保存即热重载。"),
            };
        }

        /// <summary>
        /// Unbound entries fall back to enabled switches and to the plan's channel fallback, or 0.8
        /// without a plan; the legacy volume falls back to SoundConfigPlan.LegacyVolumeDefault, and
        /// the channel fallback is also passed to Resolve.
        /// </summary>
        internal SoundSettings Current()
        {
            float fallback = Plan != null ? Plan.ChannelFallback : 0.8f;
            return SoundSettings.Resolve(
                Master != null ? Master.Value : true,
                HitEnabled != null ? HitEnabled.Value : true,
                KillEnabled != null ? KillEnabled.Value : true,
                HitVolume != null ? HitVolume.Value : fallback,
                KillVolume != null ? KillVolume.Value : fallback,
                LegacyVolume != null ? LegacyVolume.Value : SoundConfigPlan.LegacyVolumeDefault,
                fallback);
        }
    }
}
