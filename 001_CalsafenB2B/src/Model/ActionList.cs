namespace Calsafen.B2B.Model
{
}
