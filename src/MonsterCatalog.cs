using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MivaDor;

internal sealed record MonsterDefinition(string Key, string DisplayName, string PrefabName, Type ControllerType)
{
    /// <summary>
    /// The object under root, inactive ones included, that holds the monster's Enemy, or null.
    /// </summary>
    internal GameObject FindEnemyObject(GameObject root)
    {
        Enemy enemy = root ? root.GetComponentInChildren<Enemy>(true) : null;
        return enemy ? enemy.gameObject : null;
    }
}

internal sealed record MonsterCandidate(MonsterDefinition Definition, PrefabRef Prefab);

/// <summary>
/// The vanilla monsters the controller supports. Monsters this table does not know are never offered.
/// </summary>
internal static class MonsterCatalog
{
    private static readonly MonsterDefinition[] Definitions =
    {
        new MonsterDefinition("robe", "Robe", "Enemy - Robe", typeof(MonsterController)),
        new MonsterDefinition("huntsman", "Huntsman", "Enemy - Hunter", typeof(MonsterController)),
        new MonsterDefinition("trudge", "Trudge", "Enemy - Slow Walker", typeof(MonsterController)),
        new MonsterDefinition("animal", "Animal", "Enemy - Animal", typeof(MonsterController))
    };

    internal static MonsterDefinition Get(string key) => Definitions.FirstOrDefault(definition => definition.Key == key);

    /// <summary>
    /// A candidate for each known monster whose prefab is among the game's enemy setups and holds
    /// its Enemy object.
    /// </summary>
    internal static List<MonsterCandidate> GetAvailableVanillaCandidates()
    {
        EnemyDirector director = EnemyDirector.instance;
        if (!director)
            return new List<MonsterCandidate>();

        List<PrefabRef> prefabs = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
            .SelectMany(setup => setup.spawnObjects)
            .ToList();
        return Definitions
            .Select(definition => new MonsterCandidate(definition, prefabs.FirstOrDefault(prefab => prefab.PrefabName == definition.PrefabName && definition.FindEnemyObject(prefab.Prefab))))
            .Where(candidate => candidate.Prefab != null)
            .ToList();
    }
}
