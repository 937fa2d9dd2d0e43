// Stand-ins for the game's classes that the plugin hooks: each does only what the plugin's comments say the game does.
using System.Collections;
using UnityEngine;

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;

    public bool m_introOnStartup = true;

    private void Awake() => s_instance = this;
}

public class FejdStartup : MonoBehaviour
{
    public Animator m_menuAnimator;

    /// <summary>Set when the intro cinematic plays.</summary>
    public bool m_introPlayed;

    private void Start()
    {
        m_menuAnimator.SetBool("FirstStartup", true);
        if (CinematicsManager.s_instance != null && CinematicsManager.s_instance.m_introOnStartup) PlayIntroCinematic();
    }

    private void PlayIntroCinematic() => m_introPlayed = true;
}

public class SceneLoader : MonoBehaviour
{
    public bool _showLogos = true;
    public GameObject coffeeStainLogo;
    public GameObject ironGateLogo;
    public GameObject gameLogo;

    public void StartLoading()
    {
        if (!_showLogos) return;
        coffeeStainLogo.SetActive(true);
        ironGateLogo.SetActive(true);
        gameLogo.SetActive(true);
    }

    private void Update()
    {
        if (_showLogos) gameLogo.SetActive(true);
    }

    public IEnumerator LoadSceneAsync()
    {
        for (int step = 0; step < 3; step++)
        {
            gameLogo.SetActive(true);
            yield return null;
        }
    }
}
