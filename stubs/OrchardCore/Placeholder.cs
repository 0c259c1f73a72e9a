// Orchard Core stand-in: root namespace.
namespace OrchardCore;
