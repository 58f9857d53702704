/*
 * The hidden role of a player in a match; Undefined until the server deals the role cards.
 */
public enum Role
{
    Undefined,
    Ally,
    Enemy
}
