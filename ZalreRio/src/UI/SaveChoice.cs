/*
 * Lists the three answers a save prompt can return.
 */
using System.Windows;

namespace ZalreRio.UI;

public enum SaveChoice { Save, DontSave, Cancel }
