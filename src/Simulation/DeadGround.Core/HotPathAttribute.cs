namespace DeadGround.Core;

/// <summary>Marks a method that runs every tick and so must not allocate. Nothing reads it; it is for the reader.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class HotPathAttribute : Attribute
{
}
