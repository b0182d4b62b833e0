// MainWindow names this namespace in its usings; none of its members are used.
namespace Autorun.Tool.Framework
{
}
