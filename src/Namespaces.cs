// A namespace that a file names in a using directive but that holds no types of this assembly;
// declared empty so that directive resolves.
namespace Pulse.Licensing { }
