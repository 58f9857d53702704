/*
 * Loads card and player artwork from Resources by path. Two methods return a requested number of
 * distinct ally or enemy materials, drawn at random from numbered sets of five and three with one
 * shared generator. The other methods load single fixed assets, and two out-parameter helpers pick
 * the top and bottom faces for a card name. A load yields null when the asset is missing or of
 * another type, so the returned lists can contain nulls.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

public class TextureTimeBombCardManager {
    /// <summary>
    /// A single shared generator continues one sequence across calls; System.Random is not
    /// thread-safe, so calls belong on one thread.
    /// </summary>
    private static readonly System.Random rand = new System.Random();

    public static List<UnityEngine.Material> GetAllyRandomMaterial(int numberOfMaterials) {
        var materialList = new List<UnityEngine.Material>();
        int materialNumbers = 5;

        // Requests are capped at the five available, and zero or negative requests return an empty
        // list. For example, asking for 7 returns all five ally materials once each.
        if(numberOfMaterials > materialNumbers) {
            numberOfMaterials = materialNumbers;
        }

        if(numberOfMaterials < 1) {
            return materialList;
        }

        var intList = new List<int>(Enumerable.Range(1, materialNumbers));

        // Sorting by a random key shuffles 1..5, so taking the first n gives n different numbers.
        // For example, the order 3,1,5,2,4 with n = 2 loads Ally 3 and Ally 1.
        intList = intList.OrderBy(a => rand.Next()).ToList();

        for(int i=0; i < numberOfMaterials; i++) {
            // copied value not referance!
            var val = intList[i];
            Material m = Resources.Load("Material/Player Material/Ally Player Material/Ally " + val, typeof(Material)) as Material;
            materialList.Add(m);
        }

        return materialList;
    }

    public static List<UnityEngine.Material> GetEnemyRandomMaterial(int numberOfMaterials) {
        var materialList = new List<UnityEngine.Material>();
        int materialNumbers = 3;


        // Same scheme over three enemy materials: a request for 4 is cut to 3.
        if(numberOfMaterials > materialNumbers) {
            numberOfMaterials = materialNumbers;
        }

        if(numberOfMaterials < 1) {
            return materialList;
        }

        var intList = new List<int>(Enumerable.Range(1, materialNumbers));

        intList = intList.OrderBy(a => rand.Next()).ToList();

        for(int i = 0; i < numberOfMaterials; i++) {
            // copied value not referance!
            var val = intList[i];
            Material m = Resources.Load("Material/Player Material/Enemy Player Material/Enemy " + val, typeof(Material)) as Material;
            materialList.Add(m);
        }

        return materialList;
    }

    public static UnityEngine.Material GetBombMaterial() {
        return Resources.Load("Material/Deck Material/Bomb", typeof(Material)) as Material;
    }

    public static UnityEngine.Material GetSecureMaterial() {
        return Resources.Load("Material/Deck Material/Secure", typeof(Material)) as Material;
    }

    public static UnityEngine.Material GetDefuserMaterial() {
        return Resources.Load("Material/Deck Material/Defuser", typeof(Material)) as Material;
    }

    public static UnityEngine.Material GetDeckBottomCardMaterial() {
        return Resources.Load("Material/Deck Material/BottomCard", typeof(Material)) as Material;
    }

    public static UnityEngine.Material GetPlayerBottomCardMaterial() {
        return Resources.Load("Material/Player Material/PlayerBottom", typeof(Material)) as Material;
    }

    public static UnityEngine.Sprite GetPlayerTopRoleSprite(string inPlayerName) {
        return Resources.Load("Textures/Players Textures/" + inPlayerName, typeof(Sprite)) as Sprite;
    }
    
    public static UnityEngine.Sprite GetPlayerBottomRoleSprite() {
        return Resources.Load("Textures/Players Textures/" + "Bottom Player Card 1", typeof(Sprite)) as Sprite;
    }

    public static void GetDeckMaterialsByName(string inCardName, out Material outMaterialTop, out Material outMaterialBottom) {

        // The bottom is always the deck back. The top stays null for any name other than Bomb,
        // Defuser or Secure, and the matching is case-sensitive.
        outMaterialBottom = GetDeckBottomCardMaterial();
        outMaterialTop = null;
        if (inCardName == "Bomb")
        {
            outMaterialTop = GetBombMaterial();
        }
        if (inCardName == "Defuser")
        {
            outMaterialTop = GetDefuserMaterial();
        }
        if(inCardName == "Secure") {
            outMaterialTop = GetSecureMaterial();
        }
    }

    public static void GetDeckSpriteByName(string inCardName, out Sprite outSpriteTop, out Sprite outSpriteBottom) {

        // The bottom sprite is the same fixed asset for every card, and the card name is used
        // directly as the top sprite's file name.
        outSpriteBottom = GetPlayerBottomRoleSprite();
        outSpriteTop = GetPlayerTopRoleSprite(inCardName);

    }
}
