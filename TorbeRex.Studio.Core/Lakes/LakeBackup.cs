// Named by `using` in LakeAddress.cs and LakeKeys.cs; nothing from it is used.
namespace TorbeRex.LakeBackup { }
