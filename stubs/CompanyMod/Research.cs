// Stand-in for the company-building mod's research station and the researched scrap on it: only what the self-test reads.
using UnityEngine;

public class ResearchStation : MonoBehaviour { }

public class ResearchedScrap : MonoBehaviour
{
    public ResearchStation Station;
}
