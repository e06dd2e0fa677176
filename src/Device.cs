/*
 * Declares an empty model type with no members or data.
 */
namespace Jalrovik.CSharp.Common.Models
{
    public class Device
    {
    }
}
