/*
 * Attribute that carries an internal name string given at construction.
 */
using System;

namespace PieceManager;

public class InternalName : Attribute
{
	public readonly string internalName;
	public InternalName(string internalName) => this.internalName = internalName;
}
