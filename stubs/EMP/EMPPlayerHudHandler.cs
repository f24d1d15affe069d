// Stand-in for the optional EMP mod (assembly Inas07.EOSExt.EMP): plain replacement so the plugin runs; not the real
// mod. It has only what src/EmpBridge.cs looks up by reflection (static Instance, instance IsEMPed()) plus SetEMP,
// through which the example and the tests switch the EMP on and off.
namespace EOSExt.EMP.Impl.Handlers;

public sealed class EMPPlayerHudHandler
{
    private bool _emped;

    public static EMPPlayerHudHandler Instance { get; } = new EMPPlayerHudHandler();

    public bool IsEMPed() => _emped;

    public static void SetEMP(bool on) => Instance._emped = on;
}
