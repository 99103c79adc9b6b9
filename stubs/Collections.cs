// Stand-in for Unity.Collections: the allocator a buffer names.
namespace Unity.Collections;

public enum Allocator { Temp }
