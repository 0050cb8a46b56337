namespace CALRERA.WindowFramework.Utility
{
}
