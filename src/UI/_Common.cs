using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>Guarda o último quadro em que o scroll foi atualizado.</summary>
internal sealed class ScrollSeen : MonoBehaviour
{
  /// <summary>
  /// Starts well behind any real frame, so it never looks current before the first LateUpdate.
  /// </summary>
  internal int Frame = -10;

  /// <summary>
  /// LateUpdate does not run while disabled or inactive, so Frame then stops advancing.
  /// </summary>
  private void LateUpdate() => Frame = Time.frameCount;
}

/// <summary>Estado global das janelas (uma só de cada vez).</summary>
internal static class UiState
{
  /// <summary>
  /// Every window must be listed here and in CloseAll, or the one-window rule and the toggle keys
  /// miss it.
  /// </summary>
  internal static bool AnyOpen =>
    NpcWindow.IsOpen || QuestDialog.IsOpen || ConfigWindow.IsOpen || DressWindow.IsOpen
    || QuestEditorWindow.IsOpen || PickerWindow.IsOpen || AdminWindow.IsOpen
    || GuildWindow.IsOpen || RankWindow.IsOpen || TerritoryWindow.IsOpen
    || JournalWindow.IsOpen || PartyWindow.IsOpen;

  /// <summary>
  /// Each Close is called even when that window is the caller, which then sets its own open state
  /// afterwards.
  /// </summary>
  internal static void CloseAll()
  {
    NpcWindow.Close(); QuestDialog.Close(); ConfigWindow.Close(); DressWindow.Close();
    QuestEditorWindow.Close(); PickerWindow.Close(); AdminWindow.Close(); GuildWindow.Close();
    RankWindow.Close(); TerritoryWindow.Close(); JournalWindow.Close(); PartyWindow.Close();
  }

  /// <summary>Alguém está digitando em qualquer lugar (chat, console ou campo de uma janela).</summary>
  internal static bool Typing
  {
    get
    {
      if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible())
        return true;
      var es = EventSystem.current;
      var g  = es != null ? es.currentSelectedGameObject : null;
      var f  = g != null ? g.GetComponent<TMP_InputField>() : null;
      // Only a focused TMP input counts. A field that is merely selected does not.
      return f != null && f.isFocused;
    }
  }

  /// <summary>Frame em que alguma janela foi fechada (para ESC de uma janela não fechar outra).</summary>
  internal static int ClosedFrame = -1;
}
