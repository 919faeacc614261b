/*
 * Names the five kinds of block an answer can be made of.
 */
using System.Runtime.CompilerServices;

namespace ValtaFen.Core;

public enum AnswerKind { Paragraph, Heading, Bullet, Numbered, Code }
