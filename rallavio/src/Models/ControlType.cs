/*
 * Kinds of input control, numbered 0 to 9 explicitly so each value stays fixed if members are
 * reordered.
 */
namespace rallavio.Models
{
    public enum ControlType
    {
		numeric = 0,
		text = 1,
		options = 2,
		phone = 3,
		email = 4,
		link = 5,
		rating = 6,
		textline = 7,
		dropdown = 8,
		date = 9
	}
}
