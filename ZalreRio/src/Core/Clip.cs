/*
 * Defines ClipKind, the set of values a clip's Kind takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core;

/// <summary>
/// Legacy import only produces Video, Audio, Image and Title.
/// </summary>
public enum ClipKind { Video, Audio, Image, Title, Color, Adjustment }
