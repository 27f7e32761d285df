/*
 * Controls a help bar through its Text and the Animator's isBlink and isHide flags, so it shows as
 * steady, blinking or hidden. showDefault brings back defaultText, show unhides it without
 * changing the text, and hide also stops the blinking.
 */
using UnityEngine;
using UnityEngine.UI;

public class HelpbarBehavior : MonoBehaviour {
    public string defaultText;
    public Text textbox;
    Animator animator;

    void Awake(){
        animator = GetComponent<Animator>();
    }
    
    void Start () {
        textbox.text = defaultText;
    }

    public void showDefault() {
        show();
        textbox.text = defaultText;
    }
    public void show() {
        animator.SetBool("isBlink", false);
        animator.SetBool("isHide", false);
    }
    public void setStaticText(string text) {
        animator.SetBool("isBlink", false);
        animator.SetBool("isHide", false);
        textbox.text = text;
    }
    public void setBlinkText(string text) {
        animator.SetBool("isBlink", true);
        animator.SetBool("isHide", false);
        textbox.text = text;
    }

    public void hide() {
        animator.SetBool("isHide", true);
        animator.SetBool("isBlink", false);
    }
}
