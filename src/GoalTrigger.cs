/*
 * When an object tagged Player enters the trigger, stops player input and starts GameManager's
 * clear sequence.
 */
using UnityEngine;

public class GoalTrigger : MonoBehaviour
{
    private bool isCleared = false; // 連続して呼ばれるのを防ぐフラグ

    private void OnTriggerEnter(Collider other)
    {
        // 二重にクリア処理が走らないように判定
        if (isCleared) return;

        if (other.CompareTag("Player"))
        {
            // The flag is set before any lookup, so this instance triggers only once.
            isCleared = true; // ロック
            GameManager gameManager = GameObject.FindFirstObjectByType<GameManager>();
            if (gameManager != null)
            {
                gameManager.SetPlayerControl(false); // 即座に操作を停止

                // 演出付きのクリアシーケンスを呼ぶ
                gameManager.StartClearSequence();
            }
        }
    }
}
