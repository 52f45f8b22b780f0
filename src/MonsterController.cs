using RepoOmniPossession;
using UnityEngine;

namespace MivaDor;

/// <summary>
/// Walks the possessed monster as a whole over the floor by the player's movement input.
/// </summary>
internal sealed class MonsterController : IPossessedController
{
    private const float WalkingSpeed = 3f;
    private Transform _root;

    public void Initialize(GameObject target)
    {
        _root = target.transform.root;
    }

    public void HandleInputAndMovement()
    {
        if (_root)
            _root.position += new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY()) * (WalkingSpeed * Time.deltaTime);
    }
}
