/*
 * Nine command IDs as consecutive uint constants from 0x100 to 0x108; a new ID needs a value not
 * already used here.
 */
namespace BradaVia.P4Vs
{
    static class PkgCmdIDList
    {
        public const uint cmdidRunP4Diff = 0x100;
        public const uint cmdidRunP4History = 0x101;
        public const uint cmdidRunP4Win = 0x102;
        public const uint cmdidRunP4Add = 0x103;
        public const uint cmdidRunP4Edit = 0x104;
        public const uint cmdidRunP4AddTree = 0x105;
        public const uint cmdidRunP4EditTree = 0x106;
        public const uint cmdidRunP4Revert = 0x107;
        public const uint cmdidRunP4Delete = 0x108;
    };
}
