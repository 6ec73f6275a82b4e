// Stand-in for Crestron's SDK (the control processor that hosts this code), which no registry here serves.
// The code imports the namespace and calls nothing from it, so it is declared and holds nothing.
namespace Crestron.SimplSharp
{
}
