namespace Companions
{
}
