// Stand-in for ILectraptorFactory of the maker's data framework (Cyravo.FrameworkCyravo.Data),
// which can't be had here. Cyravo.Ngv.States only takes the factory from its caller and hands it
// on to TrsFile; it calls no member of it, so the stand-in holds none.
namespace Cyravo.FrameworkCyravo.Data
{
    public interface ILectraptorFactory
    {
    }
}
