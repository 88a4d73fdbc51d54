/*
 * Lists the three kinds of object an emblem can be applied to.
 */
namespace RalveVex.Core {
public enum HeraldryObjectType { Sail, Banner, Cape }
}
